namespace MimeKit
{
    /// <summary>
    /// The X-Priority values of a message.
    /// </summary>
    public enum XMessagePriority
    {
        /// <summary>
        /// The highest priority.
        /// </summary>
        Highest = 1,

        /// <summary>
        /// High priority.
        /// </summary>
        High = 2,

        /// <summary>
        /// Normal priority.
        /// </summary>
        Normal = 3,

        /// <summary>
        /// Low priority.
        /// </summary>
        Low = 4,

        /// <summary>
        /// The lowest priority.
        /// </summary>
        Lowest = 5,
    }
}
