/*
 * Names trust levels on a 0 to 255 scale.
 */
namespace CalvoRia.Pgp
{
    public enum TrustLevel
    {
        Unknown = 0x0000,
        /// <summary>
        /// Shares zero with Unknown, so the two compare equal.
        /// </summary>
        None = 0x0000,
        Marginal = 0x003C,
        Trusted = 0x0078,
        Ultimate = 0x00FF
    }
}
