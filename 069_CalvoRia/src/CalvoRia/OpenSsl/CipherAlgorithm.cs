/*
 * Numbers symmetric cipher and mode choices from 0 to 51. Each algorithm's modes take consecutive
 * values, and the bare algorithm name, plus some alternate spellings, shares the value of one of
 * those modes. Because aliases share a value they compare equal, so a switch cannot list two of
 * them, and turning such a value into text may give any of its names.
 */
namespace CalvoRia.OpenSsl
{
    /// <summary>
    /// List of symmetric cipher algorithms and their modes
    /// </summary>
    public enum CipherAlgorithm
    {
        Blowfish = 0,
        BlowfishCbc = 0,
        BlowfishCfb = 1,
        BlowfishEcb = 2,
        BlowfishOfb = 3,

        Cast5Cbc = 4,
        Cast5 = 4,
        Cast5Cfb = 5,
        Cast5Ecb = 6,
        Cast5Ofb = 7,

        DesCbc = 8,
        Des = 8,
        DesCfb = 9,
        DesEcb = 10,
        DesOfb = 11,

        /// <summary>
        /// The bare DesEde name shares 13 with DesEdeEcb, not the CBC value that the other bare
        /// names match.
        /// </summary>
        DesEdeCbc = 12,
        DesEdeEcb = 13,
        DesEde = 13,
        DesEdeCfb = 14,
        DesEdeOfb = 15,

        DesEde3Cbc = 16,
        DesEde3 = 16,
        DesEde3Ecb = 17,
        DesEde3Cfb = 18,
        DesEde3Ofb = 19,

        /// <summary>
        /// The Des3 names reuse 16 to 19, so Des3Cfb equals DesEde3Cfb.
        /// </summary>
        Des3 = 16,
        Des3Ecb = 17,
        Des3Cfb = 18,
        Des3Ofb = 19,

        DesX = 20,

        Gost89 = 21,
        Gost89Cnt = 22,

        IdeaCbc = 23,
        Idea = 23,
        IdeaCfb = 24,
        IdeaEcb = 25,
        IdeaOfb = 26,

        Rc2Cbc = 27,
        Rc2 = 27,
        Rc2Cfb = 28,
        Rc2Ecb = 29,
        Rc2Ofb = 30,
        /// <summary>
        /// The 128-bit RC2 names reuse 27 to 30 and equal the plain Rc2 modes.
        /// </summary>
        Rc2_128_Cbc = 27,
        Rc2_128_Cfb = 28,
        Rc2_128_Ecb = 29,
        Rc2_128_Ofb = 30,
        Rc2_64_Cbc = 31,
        Rc2_40_Cbc = 32,

        Rc4_Cbc = 33,
        Rc4_128_Cbc = 33,
        Rc4_64_Cbc = 34,
        Rc4_40_Cbc = 35,

        Rc5Cbc = 36,
        Rc5 = 36,
        Rc5Cfb = 37,
        Rc5Ecb = 38,
        Rc5Ofb = 39,

        Aes_128_Cbc = 40,
        Aes_128 = 40,
        Aes_128_Cfb = 41,
        Aes_128_Ecb = 42,
        Aes_128_Ofb = 43,

        Aes_192_Cbc = 44,
        Aes_192 = 44,
        Aes_192_Cfb = 45,
        Aes_192_Ecb = 46,
        Aes_192_Ofb = 47,

        Aes_256_Cbc = 48,
        Aes_256 = 48,
        Aes_256_Cfb = 49,
        Aes_256_Ecb = 50,
        Aes_256_Ofb = 51,
    }
}
