namespace MimeKit
{
    /// <summary>
    /// Message importance.
    /// </summary>
    /// <remarks>
    /// The message importance indicates the importance level of the
    /// given message to the receiver.
    /// </remarks>
    public enum MessageImportance
    {
        /// <summary>
        /// Low importance.
        /// </summary>
        Low,

        /// <summary>
        /// Normal importance.
        /// </summary>
        Normal,

        /// <summary>
        /// High importance.
        /// </summary>
        High
    }
}
