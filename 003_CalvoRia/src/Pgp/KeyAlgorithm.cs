namespace CalvoRia.Pgp
{
    /// <summary>
    /// This is an enumeration of PGP Key Algorithms
    /// </summary>
    public enum KeyAlgorithm
    {
        /// <summary>
        /// Rivest-Shamir-Adleman (RSA) algorithm
        /// </summary>
        RSA = 0,

        /// <summary>
        /// ElGamal Encryption Algorithm
        /// </summary>
        ELGAMAL = 1,

        /// <summary>
        /// Digital Signature Algorithm
        /// </summary>
        DHDSA = 1,

        /// <summary>
        /// Elliptic Curves.
        /// </summary>
        EC = 2
    };
}
