/*
 * Holds a byte array together with a name length, a total size and a position. The public
 * constructor builds the content as the UTF-8 bytes of the name with the same resolved string on
 * both sides. It records the name length as the encoded length minus two and sets the total size
 * to the larger of minimumSize and that length. Position starts at -1.
 */
using System;
using System.Text;

internal sealed class ByteBuffer
{
    private byte[] content;
    private int nameLength;
    private int totalSize;
    private long position;

    public ByteBuffer(string name, int minimumSize)
    {
        SetContent(Encoding.UTF8.GetBytes(StringResolver.Resolve(-523395131) + name + StringResolver.Resolve(-523395131)));
        SetNameLength(GetContent().Length - 2);
        SetTotalSize(Math.Max(minimumSize, GetContent().Length));
        SetPosition(-1L);
    }

    private ByteBuffer()
    {
    }

    public static readonly byte[] AsciiBytes = Encoding.ASCII.GetBytes(StringResolver.Resolve(-523395122));

    public byte[] GetContent()
    {
        return content;
    }

    private void SetContent(byte[] value)
    {
        content = value;
    }

    public int GetContentLength()
    {
        return GetContent().Length;
    }

    public int GetNameLength()
    {
        return nameLength;
    }

    private void SetNameLength(int value)
    {
        nameLength = value;
    }

    public int GetTotalSize()
    {
        return totalSize;
    }

    private void SetTotalSize(int value)
    {
        totalSize = value;
    }

    public long GetPosition()
    {
        return position;
    }

    public void SetPosition(long value)
    {
        position = value;
    }

    /// <summary>
    /// The default uses the static AsciiBytes array itself as its content, with name length and
    /// total size fixed at 5.
    /// </summary>
    public static ByteBuffer CreateDefault()
    {
        ByteBuffer buffer = new ByteBuffer();
        buffer.SetContent(AsciiBytes);
        buffer.SetPosition(-1L);
        buffer.SetTotalSize(5);
        buffer.SetNameLength(5);
        return buffer;
    }

    public override string ToString()
    {
        return Encoding.UTF8.GetString(GetContent(), 0, GetContent().Length);
    }
}
