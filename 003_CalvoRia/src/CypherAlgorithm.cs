namespace CalvoRia {
	/// <summary>
	/// Cypher algorithm used for Encryption.
	/// </summary>
	[System.Obsolete("Use CalvoRia.Pgp.CypherAlgorithm")]
	public enum CypherAlgorithm {

		/// <summary>
		/// 3DES Cypher Algorithm.
		/// </summary>
		TRIPLE_DES,
		/// <summary>
		/// CAST5 Cypher Algorithm.
		/// </summary>
		CAST5,
		/// <summary>
		/// BLOWFISH Cypher Algorithm.
		/// </summary>
		BLOWFISH,
		/// <summary>
		/// AES_128 Cypher Algorithm.
		/// </summary>
		AES_128,
		/// <summary>
		/// AES_192 Cypher Algorithm.
		/// </summary>
		AES_192,
		/// <summary>
		/// AES_256 Cypher Algorithm.
		/// </summary>
		AES_256,
		/// <summary>
		/// TWOFISH Cypher Algorithm.
		/// </summary>
		TWOFISH,
		/// <summary>
		/// DES Cypher Algorithm.
		/// </summary>
		DES,
        /// <summary>
        /// SAFER Cypher Algorithm.
        /// </summary>
        SAFER,
        /// <summary>
        /// IDEA Cyper Algorithm
        /// </summary>
        IDEA
	}
}
