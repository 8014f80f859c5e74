/*
 * Loads the PEM private and public keys from Data and writes each to the console as unwrapped
 * Base64, with no separator between them.
 */
using System;


using CalvoRia.OpenSsl;

namespace ConsoleExamplesCS.Keys
{
    public class KeyToBase64
    {
        public void Demo()
        {
            PrivateKey priv = PrivateKey.Load(@"Data\private_key.pem");

            bool wrapAtChar = false;
            System.Console.Write(priv.ToBase64String(wrapAtChar));
            System.Console.Write(PublicKey.Load(@"Data\public_key.pem").ToBase64String(wrapAtChar));
        }
    }
}
