using System;

namespace MimeKit.Cryptography
{
    /// <summary>
    /// The Digest algorithms.
    /// </summary>
    /// <remarks>
    /// <para>Each enum represents the corresponding integer value that has been assigned to
    /// that algorithm by the OpenPGP standard.</para>
    /// <para>For the enums with values under 300, refer to
    /// <see href="http://tools.ietf.org/html/rfc4880#section-9.4">section 9.4 of RFC 4880</see>
    /// for the specifics.</para>
    /// </remarks>
    public enum DigestAlgorithm
    {
        /// <summary>
        /// No hash value.
        /// </summary>
        None = 0,

        /// <summary>
        /// MD5 signature algorithm.
        /// </summary>
        MD5 = 1,

        /// <summary>
        /// Sha-1 signature algorithm.
        /// </summary>
        Sha1,

        /// <summary>
        /// RipeMD-160 signature algorithm.
        /// </summary>
        RipeMD160,

        /// <summary>
        /// Double-Sha signature algorithm.
        /// </summary>
        DoubleSha,

        /// <summary>
        /// MD2 signature algorithm.
        /// </summary>
        MD2,

        /// <summary>
        /// Tiger-192 signature algorithm.
        /// </summary>
        Tiger192,

        /// <summary>
        /// Haval-5-160 signature algorithm.
        /// </summary>
        Haval5160,

        /// <summary>
        /// Sha-256 signature algorithm.
        /// </summary>
        Sha256,

        /// <summary>
        /// Sha-384 signature algorithm.
        /// </summary>
        Sha384,

        /// <summary>
        /// Sha-512 signature algorithm.
        /// </summary>
        Sha512,

        /// <summary>
        /// Sha-224 signature algorithm.
        /// </summary>
        Sha224,

        /// <summary>
        /// The MD4 signature algorithm. This is not OpenPGP standard.
        /// </summary>
        MD4 = 301,
    }
}
