/*
 * Names the padding schemes a block cipher can use to fill its final block.
 */
namespace NCiphers.Ciphers
{
    public enum CipherPaddingMode
    {
        NoPadding,
        Pkcs5,
        Pkcs7,
        ISO10126,
        ISO7816,
        ISO9797,
        Tbc,
        ANSIX923,
        Zeros,
        CustomPadding
    }
}
