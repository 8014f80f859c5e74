namespace CalvoRia.Pgp
{
    /// <summary>
    /// PGP supports the use of data compression as an extra layer of security. 
    /// This enum lists some well known compression algorithms.
    /// </summary>
    public enum CompressionAlgorithm
    {
        /// <summary>
        /// The ZLIB algorithm is widely used for its pronounced efficiency. "zlib" is the data format 
        /// used by OpenPGP to implement compression and decompression.
        /// </summary>
        ZLIB,

        /// <summary>
        /// Originated in the Microsoft PC environment, the ZIP algorithm is another compression system 
        /// useful for network data exchange.
        /// </summary>
        ZIP,

        /// <summary>
        /// Recent data compression algorithms have come about which take advantage of the larger memory 
        /// capacity and processing power of new machines to achieve higher compression ratios. One of 
        /// these is the BZIP2 algorithm.
        /// </summary>
        BZIP2,

        /// <summary>
        /// Used only for testing purposes when needed to encrypt and output unconpressed data.
        /// </summary>
        UNCOMPRESSED
    }
}
