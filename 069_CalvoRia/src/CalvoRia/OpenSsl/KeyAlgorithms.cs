namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// The list of algorithms that can be used for generating key pairs
    /// </summary>
    public enum KeyAlgorithm
    {
        /// <summary>
        /// Numbering starts at 1, so default(KeyAlgorithm) is 0 and matches no member.
        /// </summary>
        Rsa = 1,

        Dsa = 2,

        Dh = 3,
        DiffieHellman = 3,

        EcDsa = 4,

        EcDh = 5,
        EcDiffieHellman = 5,

        EdDsa = 6
    }

    /// <summary>
    /// List of allowed key lengths
    /// </summary>
    public enum KeyLength
    {
        /// <summary>
        /// Each value equals the key size in bits.
        /// </summary>
        Length1024 = 1024,
        Length2048 = 2048,
        Length3072 = 3072,
        Length4096 = 4096,
        Length6144 = 6144,
        Length8192 = 8192,
    }
}
