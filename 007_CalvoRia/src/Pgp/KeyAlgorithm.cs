namespace CalvoRia.Pgp
{
    /// <summary>
    /// Lists the asymmetric key algorithms supported in OpenPGP encryption.
    /// </summary>
    public enum KeyAlgorithm
    {
        /// <summary>
        /// Values 0 to 2 are this library's own numbers, not OpenPGP public-key algorithm IDs.
        /// </summary>
        RSA = 0,

        /// <summary>
        /// ELGAMAL
        /// </summary>
        ELGAMAL = 1,
        EC = 2
        
    }

}
