namespace CalvoRia.Pgp
{
	/// <summary>
	/// Compression choices. The members carry default values 0 to 3, not OpenPGP algorithm IDs, so
	/// they must be mapped before use.
	/// </summary>
	public enum CompressionAlgorithm
	{
		ZLIB, ZIP, BZIP2, UNCOMPRESSED
	}
	public enum ContentDataType
	{
		Binary, Text, Utf8
	}

	/// <summary>
	/// Symmetric ciphers. The ordinal values are 0 to 9 and do not match OpenPGP cipher IDs.
	/// </summary>
	public enum CypherAlgorithm
	{
		TRIPLE_DES, CAST5, BLOWFISH, AES_128, AES_192, AES_256, TWOFISH, DES, SAFER, IDEA
	}

	public enum EcCurve
	{
		P256, P384, P521
	}

	/// <summary>
	/// The ordinals 0 to 7 are not the OpenPGP hash IDs. Reordering members changes any stored
	/// numeric values.
	/// </summary>
	public enum HashAlgorithm
	{
		/// <summary>
		/// as specified in RFC 4880
		/// </summary>
		SHA1,
		/// <summary>
		/// as specified in RFC 4880
		/// </summary>
		SHA256,
		/// <summary>
		/// as specified in RFC 4880
		/// </summary>
		SHA384,
		/// <summary>
		/// as specified in RFC 4880
		/// </summary>
		SHA512,
		/// <summary>
		/// as specified in RFC 4880
		/// </summary>
		SHA224,
		/// <summary>
		/// Deprecated, only for backward compatibility
		/// </summary>
		MD5,
		/// <summary>
		/// Deprecated, only for backward compatibility
		/// </summary>
		RIPEMD160,
		/// <summary>
		/// Deprecated, only for backward compatibility
		/// </summary>
		MD2,
	}

	public enum KeyAlgorithm
	{
		/// <summary>
		/// RSA -- Both signing and encrypting
		/// </summary>
		RSA,
		/// <summary>
		/// Double-key ElGamal
		/// </summary>
		ELGAMAL,
		/// <summary>
		/// ECDSA and ECDH
		/// </summary>
		EC
	}

	/// <summary>
	/// The values are fixed explicitly, so stored trust levels keep their meaning even if members
	/// are added or reordered.
	/// </summary>
	public enum TrustLevel
	{

		/// <summary>
		/// No trust
		/// </summary>
		None = 0,

		/// <summary>
		/// Marginal trust -- not that firm
		/// </summary>
		Marginal = 60,

		/// <summary>
		/// Fully trusted
		/// </summary>
		Trusted = 120
	}
}
