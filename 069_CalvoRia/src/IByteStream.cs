using System;

/// <summary>
/// Byte access by index on a disposable source.
/// </summary>
internal interface IByteStream : IDisposable
{
    /// <summary>
    /// Reads the byte at the specified index.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="value">The byte read.</param>
    void ReadByteAt(int index, out byte value);

    /// <summary>
    /// Writes the byte at the specified index.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="value">The byte to write.</param>
    void WriteByteAt(int index, ref byte value);
}
