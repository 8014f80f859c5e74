/*
 * Exception carrying HResult -107, set by both constructors; the second one also wraps the inner
 * exception passed in.
 */
using System;

namespace CalvoRia.Pgp.Exceptions
{
	public sealed class WrongPasswordException : PGPException
	{
        public WrongPasswordException(String message) : base(message)
        {
            HResult = -107;
        }

        public WrongPasswordException(String message, System.Exception e) : base(message, e)
        {
		    HResult = -107;
	    }
	}
}
