namespace NCiphers.Hashing
{
    /// <summary>
    /// List of hash algorithms available for signatures
    /// </summary>
    public enum HashAlgorithms
    {
        None,

        MD2,
        MD4,
        MD5,

        SHA1,
        SHA224,
        SHA256,
        SHA384,
        SHA512,

        Tiger,

        Whirlpool,

        /// <summary>
        /// The numbering matches CalvoRia.OpenSsl.HashAlgorithm, including the gap at 11.
        /// </summary>
        RipeMD128 = 12,

        RipeMD160,

        RipeMD256,

        RipeMD320,

        GOST,
    }
}
