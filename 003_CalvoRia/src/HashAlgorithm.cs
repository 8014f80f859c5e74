namespace CalvoRia {
	using CalvoRia.Pgp;

	/// <summary>
	/// <see cref="HashAlgorithm"/> enumeration lists the available hash functions used for digital signature
	/// computation during sign/clear-sign.
	/// </summary>
	[System.Obsolete("Use CalvoRia.Pgp.HashAlgorithm")]
	public enum HashAlgorithm {

		/// <summary>
		/// Use SHA1 hash function for signature computation.
		/// </summary>
		SHA1,
		/// <summary>
		/// Use SHA256 hash function for signature computation.
		/// </summary>
		SHA256,
		/// <summary>
		/// Use SHA384 hash function for signature computation.
		/// </summary>
		SHA384,
		/// <summary>
		/// Use SHA512 hash function for signature computation.
		/// </summary>
		SHA512,
		/// <summary>
		/// Use SHA224 hash function for signature computation.
		/// </summary>
		SHA224,
		/// <summary>
		/// Use MD5 hash function for signature computation.
		/// </summary>
		MD5,
		/// <summary>
		/// Use RIPEMD160 hash function for signature computation.
		/// </summary>
		RIPEMD160,
		/// <summary>
		/// Use MD2 hash function for signature computation.
		/// </summary>
		MD2
	}
}
