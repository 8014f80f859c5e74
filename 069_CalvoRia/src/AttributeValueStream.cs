/*
 * Exposes a fixed number of bytes of one attribute value from a TnefReader as a read-only,
 * forward-only stream. Each Read is capped by size minus the reader's StreamOffset and then passed
 * to ReadAttributeRawValue, so reading ends once that offset reaches size. Length, Position,
 * seeking, writing, flushing and SetLength all throw NotSupportedException. Disposing only marks
 * this stream as disposed and leaves the reader untouched.
 */
using System;
using System.IO;
using MimeKit.Tnef;

sealed class AttributeValueStream : Stream
{
    readonly int size;
    readonly TnefReader reader;
    bool disposed;
    public AttributeValueStream(TnefReader reader, int size)
    {
        this.size = size;
        this.reader = reader;
    }

    void AssertNotDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(StringResolver.Resolve(-523404990));
        }
    }

    public override bool CanRead => true;

    public override bool CanWrite => false;

    public override bool CanSeek => false;

    public override long Length => throw new NotSupportedException(StringResolver.Resolve(-523404967));

    public override long Position { get => throw new NotSupportedException(StringResolver.Resolve(-523395601)); set => throw new NotSupportedException(StringResolver.Resolve(-523395601)); }
    /// <summary>
    /// start may equal the array length, and count is limited to the room after start: with a
    /// 10-byte array and start 8, count can be at most 2.
    /// </summary>
    private static void AssertDataArg(byte[] data, int start, int count)
    {
        if (data == null)
        {
            throw new ArgumentNullException(StringResolver.Resolve(-523405172));
        }
        if (start < 0 || start > data.Length)
        {
            throw new ArgumentOutOfRangeException(StringResolver.Resolve(-523405161));
        }
        if (count < 0 || count > (data.Length - start))
        {
            throw new ArgumentOutOfRangeException(StringResolver.Resolve(-523405158));
        }
    }

    public override int Read(byte[] array, int offset, int count)
    {
        AssertDataArg(array, offset, count);
        AssertNotDisposed();
        // Example: with size 100, offset 90 and count 50, at most 10 bytes are read; at offset 100
        // or beyond, Read returns 0 without calling the reader.
        int number = Math.Min(this.size - this.reader.StreamOffset, count);
        if (number <= 0)
        {
            return 0;
        }
        return this.reader.ReadAttributeRawValue(array, offset, number);
    }

    public override void Write(byte[] array, int offset, int count)
    {
        throw new NotSupportedException(StringResolver.Resolve(-523405139));
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException(StringResolver.Resolve(-523395601));
    }

    public override void Flush()
    {
        throw new NotSupportedException(StringResolver.Resolve(-523405139));
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException(StringResolver.Resolve(-523401057));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        disposed = true;
    }
}
