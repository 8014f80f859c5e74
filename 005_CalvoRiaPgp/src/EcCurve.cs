namespace CalvoRia.Pgp
{
    /// <summary>
    /// Supported elliptic curve domains
    /// </summary>
    public enum EcCurve
    {
        /// <summary>
        /// Curve size in bits follows the name, for example P521 is 521 bits.
        /// </summary>
        P256,
        P384,
        P521
    }
}
