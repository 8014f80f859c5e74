namespace CalvoRia.Pgp.Exceptions
{
	/// <summary>
	/// Thrown on encryption if there is no match between the signature and the public key
	/// of the PGP signer
	/// </summary>
	public class WrongPublicKeyException : PGPException
	{
        /// <summary>
        /// Unlike its siblings this class is not sealed, so subclasses inherit code -109.
        /// </summary>
        public WrongPublicKeyException(string message) : base(message)
        {
            HResult = -109;
        }

        public WrongPublicKeyException(string message, System.Exception underlying) : base(message, underlying)
        {
		    HResult = -109;
	    }
	}
}
