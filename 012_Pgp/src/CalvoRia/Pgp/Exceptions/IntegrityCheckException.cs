namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown when a validation of a message MDC (part of the OpenPGP message)
	/// fails.
	/// </summary>
	public sealed class IntegrityCheckException : PGPException
	{
        public IntegrityCheckException(string message) : base(message)
        {
            // Each exception type owns one distinct negative code; -103 marks a failed MDC check.
            base.HResult = -103;
        }

        public IntegrityCheckException(string message, System.Exception underlying) : base(message, underlying)
        {
		    base.HResult = -103;
	    }
	}
}
