namespace CalvoRia.Pgp
{
    /// <summary>
    /// The set of hash algorithms supported for the integrity check.
    /// </summary>
    public enum HashAlgorithm
    {
        /// <summary>
        /// SHA-1 hash algorithm
        /// </summary>
        SHA1 = 0,

        /// <summary>
        /// SHA-256 hash algorithm
        /// </summary>
        SHA256 = 1,

        /// <summary>
        /// SHA-384 hash algorithm
        /// </summary>
        SHA384 = 2,

        /// <summary>
        /// SHA-512 hash algorithm
        /// </summary>
        SHA512 = 3,

        /// <summary>
        /// SHA-224 hash algorithm
        /// </summary>
        SHA224 = 4,

        /// <summary>
        /// MD5 hash algorithm
        /// </summary>
        MD5 = 5,

        /// <summary>
        /// RIPEMD hash algorithm
        /// </summary>
        RIPEMD160 = 6,

        /// <summary>
        /// MD2 hash algorithm
        /// </summary>
        MD2 = 7
    }
}
