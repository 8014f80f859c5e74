/*
 * Enumerates the selectable hash algorithms, numbered from zero in a fixed order.
 */
namespace CalvoRia.Pgp
{
    /// <summary>
    /// Available hash algorithms
    /// </summary>
    public enum HashAlgorithm
    {
        SHA1 = 0,
        SHA256 = 1,
        SHA384 = 2,
        SHA512 = 3,
        SHA224 = 4,
        MD5 = 5,
        RIPEMD160 = 6,
        MD2 = 7
    }
}
