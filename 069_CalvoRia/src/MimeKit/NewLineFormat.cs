namespace MimeKit
{
    /// <summary>
    /// The encoding format for content streams.
    /// </summary>
    /// <remarks>
    /// The newline format for content streams affects the canonicalized content
    /// used in cryptographic signatures.
    /// </remarks>
    public enum NewLineFormat : byte
    {
        /// <summary>
        /// The UNIX newline format uses a newline consisting of a single octet: 0x0A.
        /// </summary>
        Unix,

        /// <summary>
        /// The DOS newline format uses a newline consisting of two octets: 0x0D and 0x0A.
        /// </summary>
        Dos
    }
}
