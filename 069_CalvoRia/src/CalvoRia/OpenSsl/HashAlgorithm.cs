namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// List of hash algorithms available for signatures
    /// </summary>
    public enum HashAlgorithm
    {
        None,

        Md2,
        Md4,
        Md5,

        Sha1,
        Sha224,
        Sha256,
        Sha384,
        Sha512,

        Tiger,

        Whirlpool,

        /// <summary>
        /// Value 11 is skipped, so RipeMd128 is 12 and RipeMd160 through Gost continue from 13.
        /// </summary>
        RipeMd128 = 12,

        RipeMd160,

        RipeMd256,

        RipeMd320,

        Gost,
    }
}
