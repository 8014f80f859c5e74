namespace MimeKit
{
    /// <summary>
    /// An encoding constraint.
    /// </summary>
    /// <remarks>
    /// If the contents of a stream are in a 7-bit format
    /// but nevertheless need to be encoded, then the content
    /// must be encoded using either <c>base64</c> or <c>quoted-printable</c>.
    /// </remarks>
    public enum EncodingConstraint
    {
        /// <summary>
        /// No constraint in regards to which encoding is used.
        /// </summary>
        None,

        /// <summary>
        /// The content meets 8-bit constraints.
        /// </summary>
        EightBit,

        /// <summary>
        /// The content meets 7-bit constraints.
        /// </summary>
        SevenBit
    }
}
