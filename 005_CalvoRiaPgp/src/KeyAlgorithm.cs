namespace CalvoRia.Pgp
{
    /// <summary>
    /// Available asymmetrical algorithms
    /// </summary>
    public enum KeyAlgorithm
    {
        /// <summary>
        /// EC keys take their curve from EcCurve.
        /// </summary>
        RSA,
        ELGAMAL,
        EC
    }
}
