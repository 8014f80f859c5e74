namespace CalvoRia.Pgp
{
    /**
         * Determines the type of content in the literal packeage.
         */
    public enum ContentDataType
    {
        /// <summary>
        /// BINARY content is binary data
        /// </summary>
        Binary = 0,
        /// <summary>
        /// TEXT is 'text' content, &lt;CR&gt;&lt;LF&gt; must be accepted as line terminators when used
        /// </summary>
        Text = 1,
        /// <summary>
        /// UTF-8 format text
        /// </summary>
        Utf8 = 2
    }
}
