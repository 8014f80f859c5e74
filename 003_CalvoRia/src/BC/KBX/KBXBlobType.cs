namespace CalvoRia.BC.KBX
{
    /// <summary>
    /// The type of a blob in the KBX file format.
    /// </summary>
    internal enum KBXBlobType
    {
        /// <summary>
        /// Empty blob.
        /// </summary>
        Empty = 0,

        /// <summary>
        /// The first blob (header) of the file.
        /// </summary>
        First = 1,

        /// <summary>
        /// OpenPGP key block.
        /// </summary>
        OpenPGP = 2,

        /// <summary>
        /// X.509 certificate.
        /// </summary>
        X509 = 3
    }
}
