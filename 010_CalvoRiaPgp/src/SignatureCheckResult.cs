namespace CalvoRia.Pgp
{
	/// <summary>
	/// Specifies the possible outcomes of a Digital Signature verification. 
	/// </summary>
	public sealed class SignatureCheckResult
	{
		/// <summary>
		/// The digital signature has been verified correctly.
		/// </summary>
		public static readonly SignatureCheckResult SignatureVerified = new SignatureCheckResult(1);
                         
		/// <summary>
		/// The digital signature is invalid, either it's integrity is broken or the signature was not
		/// calculated correctly by the signer
		/// </summary>
		public static readonly SignatureCheckResult SignatureBroken = new SignatureCheckResult(2);

		/// <summary>
		/// The public key(s) used for identification of the signer, can not be used. Most likely they do not match.
		/// </summary>
		public static readonly SignatureCheckResult PublicKeyNotMatching = new SignatureCheckResult(3);
                                  
		/// <summary>
		/// No signature was found in the file/stream given for inspection. Usually happens if no crypto text was
		/// submitted for inspection. 
		/// </summary>
		public static readonly SignatureCheckResult NoSignatureFound = new SignatureCheckResult(4);

        // Factory constructor
        readonly byte Value;
        /// <summary>
        /// The constructor is private, so only the four static instances exist and equality rests
        /// on Value alone.
        /// </summary>
        SignatureCheckResult(byte value) { Value = value; }

        /// <summary>
        /// True only for SignatureVerified. A null result throws rather than converting to false.
        /// </summary>
        public static implicit operator bool(SignatureCheckResult value)
        {
            return value.Value == SignatureVerified.Value;
        }
        /// <summary>
        /// Both operands must be non-null, since each Value is read directly.
        /// </summary>
        public static bool operator ==(SignatureCheckResult a, SignatureCheckResult b)
        {
            return a.Value == b.Value;
        }
        public static bool operator !=(SignatureCheckResult a, SignatureCheckResult b)
        {
            return a.Value != b.Value;
        }
        public override bool Equals(object o)
        {
            if(o is SignatureCheckResult)
            {
                return Value == ((SignatureCheckResult)o).Value;
            }
            else if (o is bool)
            {
                // True matches only SignatureVerified, and false matches every other result,
                // including NoSignatureFound.
                return
                    Value == SignatureVerified.Value && (bool)o ||
                    Value != SignatureVerified.Value && !(bool)o;
            }
            else
            {
                return false;
            }
        }
        public override int GetHashCode()
        {
            // The hash is the byte value, from 1 to 4.
            return Value;
        }
	}
}
