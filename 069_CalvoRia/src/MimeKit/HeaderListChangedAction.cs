namespace MimeKit
{
    /// <summary>
    /// The action that is performed on a <see cref="HeaderList"/>.
    /// </summary>
    public enum HeaderListChangedAction
    {
        /// <summary>
        /// A header has been added.
        /// </summary>
        Added,

        /// <summary>
        /// A header has been changed.
        /// </summary>
        Changed,

        /// <summary>
        /// A header has been removed.
        /// </summary>
        Removed,

        /// <summary>
        /// All headers have been removed.
        /// </summary>
        Cleared,
    }
}
