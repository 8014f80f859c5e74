namespace CalvoRia.Pgp
{
using System;

    /// <summary>
    /// Encryption methods
    /// AES_256 is the most secure of them, TRIPLE_DES is the mostly used method over the Internet
    /// </summary>
    public enum CypherAlgorithm
    {
        /// <summary>
        /// TRIPLE DES cypher (168 bit key derived from 192)
        /// </summary>
        TRIPLE_DES = 0,

        /// <summary>
        ///  CAST5 symmetric encryption using 128-bit key.
        /// </summary>
        CAST5 = 1,

        /// <summary>
        /// Encrypt the output file with BLOWFISH cypher (128 bit key)
        /// </summary>
        BLOWFISH = 2,

        /// <summary>
        /// Encrypt the output file with AES cypher (128 bit key)
        /// </summary>
        AES_128 = 3,
        /// <summary>
        /// Encrypt the output file with AES cypher (192 bit key)
        /// </summary>        
        AES_192 = 4,
        /// <summary>
        /// Recommended encryption alghoritm -- encrypt the output file with AES cypher (256 bit key)
        /// </summary>
        AES_256 = 5,
        /// <summary>
        /// Encrypt the output file with TWOFISH cypher (256 bit key)
        /// </summary>
        TWOFISH = 6,

        /// <summary>
        /// Encrypt the output file with DES cypher (64 bit key).
        /// DES is not considered safe
        /// </summary>
        DES = 7,

        /// <summary>
        /// Encrypt the output file with SAFER cypher, experimental
        /// </summary>
        SAFER = 8,

        /// <summary>
        /// Encrypt the output file with IDEA cypher.
        /// </summary>
        [Obsolete("IDEA is not supported by newer versions of GnuPG and other OpenPGP compatible software systems")]
        IDEA = 9
    }
}
