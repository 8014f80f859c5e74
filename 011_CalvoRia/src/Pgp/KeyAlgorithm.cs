namespace CalvoRia.Pgp
{
    /// <summary>
    /// There are no explicit values, so the members are numbered 0, 1 and 2 in the order listed.
    /// </summary>
    public enum KeyAlgorithm
    {
        RSA,

        ELGAMAL,

        /// <summary>
        /// EC - Elliptic Curve cryptography key
        /// </summary>
        EC
    }
}
