namespace CalvoRia.Pgp
{
   /// <summary>
   /// Contains the curves supported in Elliptic curve cryptography.
   /// </summary>
    public enum EcCurve
    {
        /// <summary>
        /// NIST p256 curve, also known as prime256v1. 
        /// The GnuPG name is :"nistp256" and the hex OID is 2A8648CE3D030107.
        /// </summary>
        P256,
        /// <summary>
        /// NIST p384 curve. 
        /// The GnuPG name is :"nistp384" and the hex OID is 2B81040022.
        /// </summary>
        P384,
        /// <summary>
        /// NIST p521 curve. 
        /// The GnuPG name is :"nistp521" and the hex OID is 2B81040023.
        /// </summary>
        P521
    }
}
