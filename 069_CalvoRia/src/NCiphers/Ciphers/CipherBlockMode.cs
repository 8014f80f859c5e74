namespace NCiphers.Ciphers
{
    /// <summary>
    /// Enumerates block cipher modes for encryption.
    /// </summary>
    public enum CipherBlockMode
    {
        /// <summary>
        /// Implicit numbering makes ECB 0, so an unset mode means ECB.
        /// </summary>
        ECB,
        CBC,
        CFB,
        CFB1,
        CTR,
        CTS,
        OFB,
        OPENPGPCFB,
        SIC,
        GOFB
    }
}
