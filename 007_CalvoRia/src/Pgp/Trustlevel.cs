/*
 * Maps trust levels to numeric values; Unknown and None share zero.
 */
namespace CalvoRia.Pgp
{
    public enum TrustLevel
    {
        Unknown = 0,
        None = 0,
        Marginal = 60,
        Trusted = 120,
        Ultimate = 255
    }
}
