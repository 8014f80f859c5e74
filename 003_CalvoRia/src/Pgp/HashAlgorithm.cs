namespace CalvoRia.Pgp
{
    /// <summary>
    /// OpenPGP hash algorithms.
    /// </summary>
    public enum HashAlgorithm
    {

        /// <summary>
        /// Secure Hash Standard
        /// </summary>
        SHA1 = 2,
        /// <summary>
        /// Secure Hash Algorithm 256 bits
        /// </summary>
        SHA256 = 8,
        /// <summary>
        /// Secure Hash Algorithm 384 bits        
        /// </summary>
        SHA384 = 9,
        /// <summary>
        /// Secure Hash Algorithm 512 bits
        /// </summary>
        SHA512 = 10,
        /// <summary>
        /// Secure Hash Algorithm 224 bits
        /// </summary>
        SHA224 = 11,
        /// <summary>
        /// Message Digest algorithm defined in RFC1321.
        /// </summary>
        MD5 = 1,
        /// <summary>
        /// Cryptographic hash function with a 160-bit hash value
        /// </summary>
        RIPEMD160 = 3,
        /// <summary>
        /// Rfc1319 algorithm developed for 8-bit processors
        /// </summary>
        MD2 = 5
    }
}
