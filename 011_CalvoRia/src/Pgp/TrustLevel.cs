namespace CalvoRia.Pgp
{
    /// <summary>
    /// OpenPGP specification reserve the range between 0-120 as customizable as per RFC (Trust signature subpacket).
    /// Using these values the user can declare different levels of trust for each key/user id.
    /// </summary>
    public enum TrustLevel
    {
        /// <summary>
        /// Unknown and None share the value 0, so they compare equal and cannot be told apart.
        /// </summary>
        Unknown = 0,

        None = 0,

        Marginal = 60,

        Trusted = 120,

        Ultimate = 255
    }
}
