namespace CalvoRia.OpenSsl.Cms
{
    /// <summary>
    /// Cipher algorithm used by some CMS implementations
    /// </summary>
    public enum CmsCipherAlgorithm
    {
        /// <summary>
        /// Triple DES algorithm
        /// </summary>
        Des3,

        /// <summary>
        /// Triple DES algorithm
        /// </summary>
        TrippleDes = Des3,

        /// <summary>
        /// DES algorithm
        /// </summary>
        Des,

        /// <summary>
        /// RC2 algorithm
        /// </summary>
        RC2,

        /// <summary>
        /// Idea algorithm
        /// </summary>
        Idea,

        /// <summary>
        /// Cast5 algorithm
        /// </summary>
        Cast5,

        /// <summary>
        /// Blowfish algorithm
        /// </summary>
        Blowfish,

        /// <summary>
        /// Twofish algorithm
        /// </summary>
        Twofish,

        /// <summary>
        /// Aes 128 algorithm
        /// </summary>
        Aes128,

        /// <summary>
        /// Aes 192 algorithm
        /// </summary>
        Aes192,

        /// <summary>
        /// Aes 256 algorithm
        /// </summary>
        Aes256,

        /// <summary>
        /// Camellia 128 algorithm
        /// </summary>
        Camellia128,

        /// <summary>
        /// Camellia 192 algorithm
        /// </summary>
        Camellia192,

        /// <summary>
        /// Camellia 256 algorithm
        /// </summary>
        Camellia256,

        /// <summary>
        /// Seed algorithm
        /// </summary>
        Seed,
    }
}
