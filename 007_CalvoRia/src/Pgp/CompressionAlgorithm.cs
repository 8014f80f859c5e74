namespace CalvoRia.Pgp
{
    /// <summary>
    /// Lists the supported compression algorithms by PGP.
    /// </summary>
    public enum CompressionAlgorithm
    {
        /// <summary>
        /// ZLIB compression algorithm
        /// </summary>
        ZLIB = 0,

        /// <summary>
        /// ZIP compression algorithm 
        /// </summary>
        ZIP = 1,

        /// <summary>
        /// BZIP2 compression algorithm 
        /// </summary>
        BZIP2 = 2,

        /// <summary>
        /// No Compression algorithm, good for faster signature creation if needed
        /// </summary>
        UNCOMPRESSED = 3
    }
}
