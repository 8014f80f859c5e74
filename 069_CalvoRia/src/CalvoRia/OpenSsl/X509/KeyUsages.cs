namespace CalvoRia.OpenSsl.X509
{
    /// <summary>
    /// Key usage options defined in RFC
    /// </summary>
    public enum KeyUsages
    {
        /// <summary>
        /// These are bit indices, not masks, so the values cannot be combined with |.
        /// </summary>
        DigitalSignature = 7,
        NonRepudiation = 6,
        KeyEncipherment = 5,

        DataEncipherment = 4,
        KeyAgreement = 3,
        KeyCertSign = 2,

        CrlSign = 1,
        EncipherOnly = 0,
        DecipherOnly = 8
    }
}
