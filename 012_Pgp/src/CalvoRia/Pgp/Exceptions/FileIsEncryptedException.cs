namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Runtime exception that is thrown whenever you try to verify signature of an encrypted message.
	/// </summary>
	public sealed class FileIsEncryptedException : PGPException
	{
        public FileIsEncryptedException(string message) : base(message)
        {
            // The -101 code is set in both constructors so callers can tell this error apart by
            // HResult alone.
            HResult = -101;
        }

        public FileIsEncryptedException(string message, System.Exception underlying) : base(message, underlying)
        {
		    HResult = -101;
	    }
	}
}
