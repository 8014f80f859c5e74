namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown on encryption using a PGP key that has expired
	/// </summary>
	public sealed class KeyIsExpiredException : PGPException
	{
        public KeyIsExpiredException(string message) : base(message)
        {
            // Code -104 identifies an expired key, kept identical across both constructors.
            HResult = -104;
        }

        public KeyIsExpiredException(string message, System.Exception underlying) : base(message, underlying)
        {
		    HResult = -104;
	    }
	}
}
