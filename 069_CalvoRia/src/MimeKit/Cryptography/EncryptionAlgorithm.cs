namespace MimeKit.Cryptography
{
    /// <summary>
    /// The encryption algorithms.
    /// </summary>
    public enum EncryptionAlgorithm
    {
        /// <summary>
        /// The Advanced Encryption Standard symmetric-key algorithm with a 128-bit key.
        /// </summary>
        Aes128 = 0,

        /// <summary>
        /// The Advanced Encryption Standard symmetric-key algorithm with a 192-bit key.
        /// </summary>
        Aes192,

        /// <summary>
        /// The Advanced Encryption Standard symmetric-key algorithm with a 256-bit key.
        /// </summary>
        Aes256,

        /// <summary>
        /// The Camellia Feistel block cipher with a 128-bit key.
        /// </summary>
        /// <remarks>
        /// Camellia is Mitsubishi's block cipher. MIME-aware applications are
        /// encouraged to include all available entities in the multipart/encrypted
        /// so as to guarantee compatibility with a recipient's preferred entity.
        /// </remarks>
        Camellia128,

        /// <summary>
        /// The Camellia Feistel block cipher with a 192-bit key.
        /// </summary>
        /// <remarks>
        /// Camellia is Mitsubishi's block cipher. MIME-aware applications are
        /// encouraged to include all available entities in the multipart/encrypted
        /// so as to guarantee compatibility with a recipient's preferred entity.
        /// </remarks>
        Camellia192,

        /// <summary>
        /// The Camellia Feistel block cipher with a 256-bit key.
        /// </summary>
        /// <remarks>
        /// Camellia is Mitsubishi's block cipher. MIME-aware applications are
        /// encouraged to include all available entities in the multipart/encrypted
        /// so as to guarantee compatibility with a recipient's preferred entity.
        /// </remarks>
        Camellia256,

        /// <summary>
        /// The Cast5 symmetric-key cipher.
        /// </summary>
        Cast5,

        /// <summary>
        /// The Data Encryption Standard symmetric-key algorithm. This algorithm is considered fairly weak by today's standards.
        /// </summary>
        Des,

        /// <summary>
        /// The triple Data Encryption Standard algorithm.
        /// </summary>
        TripleDes,

        /// <summary>
        /// The International Data Encryption Algorithm symmetric-key algorithm.
        /// </summary>
        Idea,

        /// <summary>
        /// The Blowfish symmetric-key algorithm.
        /// </summary>
        Blowfish,

        /// <summary>
        /// The Twofish symmetric-key algorithm.
        /// </summary>
        Twofish,

        /// <summary>
        /// The deprecated RC2 ECB symmetric-key algorithm with a 40-bit key.
        /// </summary>
        RC240,

        /// <summary>
        /// The deprecated RC2 ECB symmetric-key algorithm with a 64-bit key.
        /// </summary>
        RC264,

        /// <summary>
        /// The deprecated RC2 ECB symmetric-key algorithm with a 128-bit key.
        /// </summary>
        RC2128,
    }
}
