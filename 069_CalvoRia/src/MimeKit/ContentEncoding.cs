namespace MimeKit
{
    /// <summary>
    /// The content encoding of a MIME part.
    /// </summary>
    /// <remarks>
    /// <para>Sometimes it is necessary to transport the contents of a MIME part
    /// in an encoding format that is the most likely to arrive at its destination
    /// in a non-corrupt state. In order to perform such a conversion on an arbitrary
    /// part, the part's content is encoded using one of the following encodings.</para>
    /// <para>Older 7bit transport protocols, for example, may only accept character
    /// data that has both the high bit (bit 8) unset and all the control characters unset.
    /// That means that it may be safer to encode non-text parts using
    /// <see cref="ContentEncoding.Base64"/> or <see cref="ContentEncoding.QuotedPrintable"/>
    /// instead of <see cref="ContentEncoding.Binary"/> or even <see cref="ContentEncoding.EightBit"/>.</para>
    /// </remarks>
    public enum ContentEncoding
    {
        /// <summary>
        /// No preference of encoding. The encoder will automatically determine
        /// the best encoding to use when encoding the content to transfer.
        /// </summary>
        Default,

        /// <summary>
        /// The content is encoded in the 7bit range, which means that it may not contain
        /// any octets with the high bit set (bit 8) and all control characters must be
        /// encoded. Only <see cref="EncodingConstraint.SevenBit"/> content objects may use
        /// this encoding.
        /// </summary>
        SevenBit,

        /// <summary>
        /// The content is encoded in the 8bit range, which means that it may not contain any
        /// control octets. Only <see cref="EncodingConstraint.EightBit"/> or
        /// <see cref="EncodingConstraint.SevenBit"/> content objects may use this encoding.
        /// </summary>
        /// <remarks>
        /// When signing or encrypting content, <see cref="ContentEncoding.EightBit"/>
        /// should generally be avoided as it is likely to cause issues for verifying
        /// those cryptographically signed parts because there are well-known ways to
        /// corrupt the part's content. Instead, <see cref="ContentEncoding.Base64"/>
        /// or <see cref="ContentEncoding.QuotedPrintable"/> should always be used.
        /// </remarks>
        EightBit,

        /// <summary>
        /// The content is a binary stream and may contain any octet values, even if
        /// they are not valid English text.
        /// </summary>
        Binary,

        /// <summary>
        /// The content has been encoded in base64, which is a way to represent arbitrary
        /// octets using only a strict subset of 7bit ASCII characters.
        /// </summary>
        Base64,

        /// <summary>
        /// The content has been encoded in Quoted-Printable, which is a way to represent
        /// arbitrary octets using only mostly 7bit ASCII characters.
        /// </summary>
        QuotedPrintable,

        /// <summary>
        /// The content has been encoded using uuencode. This should generally be avoided.
        /// </summary>
        UUEncode
    }
}
