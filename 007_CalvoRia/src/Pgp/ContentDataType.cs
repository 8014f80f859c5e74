namespace CalvoRia.Pgp
{
    /// <summary>
    /// This enumerator contains the types of format data encapsulated in the encrypted content.
    /// </summary>
    public enum ContentDataType
    {
        /// <summary>
        /// Binary data file (default)
        /// </summary>
        Binary = 0,

        /// <summary>
        /// Values are explicit, so a new member must not reuse 0, 1 or 2.
        /// </summary>
        Text = 1,
        Utf8 = 2
    }
}
