namespace MimeKit
{
    /// <summary>
    /// Message priority.
    /// </summary>
    /// <remarks>
    /// The message priority indicates the relative priority of the
    /// sender when sent or the relative priority that should be used
    /// when sending a message.
    /// </remarks>
    public enum MessagePriority
    {
        /// <summary>
        /// Non-urgent message priority.
        /// </summary>
        NonUrgent,

        /// <summary>
        /// Normal message priority.
        /// </summary>
        Normal,

        /// <summary>
        /// Urgent message priority.
        /// </summary>
        Urgent,
    }
}
