namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown on decryption if the private key does not match with the encrypted key ID
	/// </summary>
	public sealed class WrongPrivateKeyException : PGPException
	{
		/// <summary>
		/// Both constructors set HResult to -108, so callers can match on the code.
		/// </summary>
		public WrongPrivateKeyException(string message) : base(message)
        {
            HResult = -108;
        }

        public WrongPrivateKeyException(string message, System.Exception underlying) : base(message, underlying)
        {
		    HResult = -108;
	    }
	}
}
