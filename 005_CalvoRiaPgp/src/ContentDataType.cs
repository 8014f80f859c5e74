namespace CalvoRia.Pgp
{
    /// <summary>
    /// How the literal data of a message is labelled; Binary leaves the bytes unchanged.
    /// </summary>
    public enum ContentDataType
    {
        /// <summary>
        /// Program sets the file content type to binary, no transformations are done of the read file content.
        /// Use this option if you want to encrypt binary file or a JPEG image.
        /// </summary>
        Binary = 0,
        /// <summary>
        /// Program sets the file content type to TEXT.
        /// 
        /// Use this option when you want to encrypt text files.
        /// </summary>
        Text = 1,
        /// <summary>
        /// UTF-8 data type
        /// </summary>
        Utf8 = 2
    }
}
