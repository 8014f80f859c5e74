namespace CalvoRia.Pgp
{
    /// <summary>
    /// The enum class <b>CompressionAlgorithm</b> represents OpenPGP compression algorithms.
    /// </summary>
    public enum CompressionAlgorithm
    {
        /// <summary>
        /// ZLIB compression
        /// </summary>
        ZLIB = 2,
        /// <summary>
        /// ZIP compression algorithm
        /// </summary>
        ZIP = 1,

        /// <summary>
        /// BZip2 algotithm
        /// </summary>
        BZIP2 = 3,

        /// <summary>
        /// No compression
        /// </summary>
        UNCOMPRESSED = 0
    }
}
