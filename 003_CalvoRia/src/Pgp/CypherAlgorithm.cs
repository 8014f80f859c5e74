namespace CalvoRia.Pgp
{
    /**
      * This enum class represents symmetrical key cypher alhorithms suported by OpenPGP.
      */
    public enum CypherAlgorithm
    {
        /// <summary>
        /// Unencrypted text
        /// </summary>
        NONE = 0,
        /// <summary>
        /// Triple DES
        /// </summary>
        TRIPLE_DES = 2,
        /// <summary>
        /// CAST5
        /// </summary>
        CAST5 = 3,
        /// <summary>
        /// BLOWFISH. Note: This algorithm is not supported by older libraries that can read PGP 2.6 format, e.g. MIT PGP 2.6.x 
        /// </summary>
        BLOWFISH = 4,
        /// <summary>
        /// AES-128 (128 bits blocks)
        /// </summary>
        AES_128 = 7,
        /// <summary>
        /// AES-192
        /// </summary>
        AES_192 = 8,
        /// <summary>
        /// AES-256
        /// </summary>
        AES_256 = 9,
        /// <summary>
        /// TWOFISH
        /// </summary>
        TWOFISH = 10,
        /// <summary>
        /// DES
        /// </summary>
        DES = 6,
        /// <summary>
        /// SAFER
        /// </summary>
        SAFER = 5,
        /// <summary>
        /// Camellia-128
        /// </summary>
        CAMELLIA_128 = 11,
        /// <summary>
        /// Camellia-192
        /// </summary>
        CAMELLIA_192 = 12,
        /// <summary>
        /// Camellia-256
        /// </summary>
        CAMELLIA_256 = 13,
        /// <summary>
        /// IDEA <b>(Not supported as IDEA is patented and not licensed by its patent holder)</b>.
        /// </summary>
        [System.Obsolete("IDEA is not supported by newer versions of GnuPG and other OpenPGP compatible software systems")]
        IDEA = 1

    }
}
