/*
 * Lists digest algorithm choices; values are implicit, so inserting or reordering members changes
 * their numbers.
 */
namespace CalvoRia.Pgp
{
    public enum HashAlgorithm
    {
        SHA1,

        SHA256,

        SHA384,

        SHA512,

        SHA224,

        MD5,

        RIPEMD160,

        MD2
    }
}
