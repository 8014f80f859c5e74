namespace CalvoRia.Pgp
{
    /// <summary>
    /// This is an enumeration containing supported Elliptic Curves.
    /// </summary>
    public enum EcCurve
    {
        /// <summary>
        /// −2 lies outside the curve values 0..7. EdDsa and Ed22519 share 6, so ToString on 6 may
        /// give either name, and a switch cannot list both.
        /// </summary>
        None = -2,
        /// <summary>
        /// A NIST 256-bit prime curve.
        /// </summary>
        P256 = 0,
        
        /// <summary>
        /// A NIST 384-bit prime curve.
        /// </summary>
        P384 = 1,
        
        /// <summary>
        /// A NIST 521-bit prime curve.
        /// </summary>
        P521 = 2,
        
        /// <summary>
        /// Brainpool P256r1.
        /// </summary>
        Brainpool256 = 3,
        
        /// <summary>
        /// Brainpool P384r1.
        /// </summary>
        Brainpool384 = 4,

        /// <summary>
        /// Brainpool P512r1.
        /// </summary>
        Brainpool512 = 5,

        /// <summary>
        /// EdDsa 25519 (Ed25519) curve. Not compatible with the built-in provider - create your own IEcimplementation to support this curve.
        /// </summary>
        EdDsa = 6,
        /// <summary>
        /// Same as <see cref="EdDsa"/>
        /// </summary>
        Ed22519 = 6,
        /// <summary>
        /// Curve25519 curve. Not compatible with the built-in provider - create your own IEcimplementation to support this curve.
        /// </summary>
        Curve25519 = 7
    }
}
