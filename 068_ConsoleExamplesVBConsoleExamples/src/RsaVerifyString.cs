/*
 * Signs "Hello world" with the private key file using SHA-512, then checks that signature against
 * the same text with the public key file, keeping the result in isValid.
 */
using System;
using CalvoRia.OpenSsl.Rsa;
using CalvoRia.OpenSsl;

namespace ConsoleExamplesVB.ConsoleExamplesVB
{
	public class RsaVerifyString
	{
		
		public RsaVerifyString()
        {
			
		}
		
		
		/// <summary>
		/// Nested inside RsaVerifyString, so callers reach the demo as
		/// RsaVerifyString.RsaSignString.Demo().
		/// </summary>
		public class RsaSignString
        {
			
			
			public RsaSignString()
            {
			}
			
			public static void Demo()
            {
				
				// Sign with SHA512
    		    
				// Sign given string 
				OpenSslRsa rsa = new OpenSslRsa();
				String signedData = rsa.SignString("Hello world", @"Data\private_key.pem", HashAlgorithm.Sha512, true, true);
    		    					
				// validate its signature
				bool isValid = rsa.VerifyString("Hello world", signedData, @"Data\public_key.pem", HashAlgorithm.Sha512);
    		     				
			}
		}
	}
}
