namespace MimeKit
{
    /// <summary>
    /// Content encoding formats for multipart/signed and multipart/encrypted content.
    /// </summary>
    /// <remarks>
    /// Multipart/signed and multipart/encrypted content may be encoded with a variety
    /// of different encoding formats depending on wether or not the client wishes to
    /// convert from DOS-encoded content to UNIX-encoded content.
    /// </remarks>
    public enum MimeFormat : byte
    {
        /// <summary>
        /// The entity stream encoding, which does not make any changes to the
        /// newline formatting.
        /// </summary>
        Entity,

        /// <summary>
        /// The MboxCl2 encoding, which converts From_ lines as well as _newlines
        /// to UNIX-style newlines.
        /// </summary>
        Mbox,

        /// <summary>
        /// The default stream encoding, which is the recommended encoding for
        /// multipart/signed or multipart/encrypted content.
        /// </summary>
        Default = Entity,
    }
}
