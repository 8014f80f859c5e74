namespace CalvoRia.Pgp
{
    /// <summary>
    /// Trust levels for PGP Keys.
    /// </summary>
    public enum TrustLevel
    {
        /// <summary>
        /// Unknown trust. Can be used when a user-defined trust model is in place.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// You won't use this key. In OpenPGP sense - untrusted.
        /// </summary>
        None = 0,

        /// <summary>
        /// You are certain that the key is valid and up to date.
        /// </summary>
        Marginal = 60,

        /// <summary>
        /// You are certain that the key is valid and up to date, and you are certain that the person can be trusted.
        /// </summary>
        Trusted = 120,

        /// <summary>
        /// You may use this key, set it to be used, there is no valid owner.
        /// </summary>
        Ultimate = 255,
    }

}
