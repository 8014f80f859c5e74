using System;
using System.IO;

namespace CalvoRia.Base64
{
    /// <summary>
    /// Writes the Base64 text of the bytes written to it to the underlying stream, optionally in
    /// lines of 64 characters. The last bytes and their padding are written when it is closed.
    /// </summary>
    public class Base64OutputStream : Stream
    {
        private const int LineLength = 64;
        private readonly Stream stream;
        private readonly bool withNewLines;
        private readonly byte[] pending = new byte[3];
        private int pendingCount;
        private int column;

        public Base64OutputStream(Stream stream, bool withNewLines = true)
        {
            this.stream = stream;
            this.withNewLines = withNewLines;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        public override void Write(byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                pending[pendingCount++] = buffer[i];
                if (pendingCount == 3)
                {
                    WriteText(Convert.ToBase64String(pending, 0, 3));
                    pendingCount = 0;
                }
            }
        }

        private void WriteText(string text)
        {
            foreach (char c in text)
            {
                stream.WriteByte((byte)c);
                if (withNewLines && ++column == LineLength)
                {
                    stream.WriteByte((byte)'\n');
                    column = 0;
                }
            }
        }

        public override void Flush()
        {
            stream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (pendingCount > 0)
                {
                    WriteText(Convert.ToBase64String(pending, 0, pendingCount));
                    pendingCount = 0;
                }
                if (withNewLines && column > 0)
                {
                    stream.WriteByte((byte)'\n');
                    column = 0;
                }
                stream.Dispose();
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
