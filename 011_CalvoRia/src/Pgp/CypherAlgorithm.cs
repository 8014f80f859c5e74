/*
 * Lists symmetric cipher choices with fixed numeric values 0 to 9, so reordering members keeps
 * each value.
 */
using System;



namespace CalvoRia.Pgp
{
    public enum CypherAlgorithm
    {
        TRIPLE_DES =  0,
	    CAST5 = 1,
	    BLOWFISH = 2,
	    AES_128 = 3,
        AES_192 = 4,
        AES_256 = 5,
        TWOFISH = 6,

        DES = 7,
        SAFER = 8,

        /// <summary>
        /// Obsolete only marks the member; IDEA keeps value 9 and can still be used.
        /// </summary>
        [Obsolete("IDEA is not supported by newer versions of GnuPG and other OpenPGP compatible software systems")]
        IDEA = 9
    }
}
