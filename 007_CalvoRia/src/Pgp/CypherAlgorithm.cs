using System;

namespace CalvoRia.Pgp
{
    /// <summary>
    /// Lists the cypher algorithms supported by PGP.
    /// </summary>
    public enum CypherAlgorithm
    {
        /// <summary>
        /// TRIPLE DES cypher algorithm
        /// </summary>
        TRIPLE_DES = 0,

        /// <summary>
        /// CAST5 cypher algorithm
        /// </summary>
        CAST5 = 1,

        /// <summary>
        /// BLOWFISH cypher algorithm
        /// </summary>
        BLOWFISH = 2,

        /// <summary>
        /// AES with 128-bit key cypher algorithm
        /// </summary>
        AES_128 = 3,

        /// <summary>
        /// AES with 192-bit key cypher algorithm
        /// </summary>
        AES_192 = 4,

        /// <summary>
        /// AES with 256-bit key cypher algorithm
        /// </summary>
        AES_256 = 5,

        /// <summary>
        /// TWOFISH cypher algorithm
        /// </summary>
        TWOFISH = 6,

        /// <summary>
        /// These numbers are this library's own ordinals, not OpenPGP symmetric algorithm IDs, so
        /// they have to be translated before they are used in packets. Keep the existing values
        /// when adding members.
        /// </summary>
        DES = 7,

        SAFER = 8,

        /// <summary>
        /// IDEA - depreciated since v4.8
        /// </summary>
        [Obsolete("IDEA is not supported by newer versions of GnuPG and other OpenPGP compatible software systems")]
        IDEA = 9
    }
}
