/*
 * Exception tagged with HResult -106; both constructors set that code, and the second also keeps
 * an underlying cause.
 */
namespace CalvoRia.Pgp.Exceptions
{
	public sealed class NonPGPDataException : PGPException
	{
        public NonPGPDataException(string message) : base(message)
        {
            base.HResult = -106;
        }

        public NonPGPDataException(string message, System.Exception underlying) : base(message, underlying)
        {
		    base.HResult = -106;
	    }
	}
}
