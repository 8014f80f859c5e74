using System.IO;

/// <summary>
/// A text substring.
/// </summary>
internal interface ICharSource
{
    /// <summary>
    /// Gets the character at the specified index.
    /// </summary>
    /// <param name="index">The index.</param>
    char this[int index] { get; }

    /// <summary>
    /// Writes the text substring to the writer.
    /// </summary>
    /// <param name="writer">The text writer.</param>
    /// <param name="offset">The offset of the text to write.</param>
    /// <param name="count">The number of characters to write.</param>
    void WriteChars(TextWriter writer, int offset, int count);
}
