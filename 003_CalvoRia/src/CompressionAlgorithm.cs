using CalvoRia.Pgp;

namespace CalvoRia {
	/// <summary>
	/// Compression Algorithm used for compression.
	/// </summary>
	[System.Obsolete("Use CalvoRia.Pgp.CompressionAlgorithm")]
	public enum CompressionAlgorithm {
		/// <summary>
		/// ZLIB Compression algorithm.
		/// </summary>
		ZLIB,
		/// <summary>
		/// ZIP Compression algorithm.
		/// </summary>
		ZIP,
		/// <summary>
		/// BZIP2 Compression algorithm.
		/// </summary>
		BZIP2,
		/// <summary>
		/// No compression whatsoever - provided for testing purposes.
		/// </summary>
		UNCOMPRESSED
	}
}
