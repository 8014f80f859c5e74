namespace CalvoRia.Pgp
{
    /// <summary>
    /// Available compression methods.
    /// </summary>
    public enum CompressionAlgorithm
    {
        /// <summary>
        /// ZLIB compression, which appends zlib header and adler32 checksum to the compressed stream, see http://www.ietf.org/rfc/rfc1950.txt.gz for more details
        /// </summary>
        ZLIB = 0,
        /// <summary>
        /// Unlike ZLIB, this writes the raw deflate stream with no zlib header or adler32 checksum.
        /// </summary>
        ZIP = 1,
        /// <summary>
        /// BZIP2 compression.
        /// Important note: BZIP2 can decrease file size on only specific file formats and only in very specific cases.
        /// </summary>
        BZIP2 = 2, 
        /// <summary>
        /// No compression; the uncompressed data is still sent as a PGP message
        /// </summary>
        UNCOMPRESSED = 3
    }
}
