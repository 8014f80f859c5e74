// Stand-in for the Windows Runtime streams (Windows.Storage.Streams: IInputStream, IOutputStream,
// InMemoryRandomAccessStream, DataWriter) and the System.IO conversions of
// WindowsRuntimeStreamExtensions (AsStreamForRead/AsStreamForWrite, AsInputStream): every
// Windows Runtime stream here wraps a .NET stream.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable
    {
    }

    public interface IOutputStream : IDisposable
    {
        IAsyncOperation<bool> FlushAsync();
    }

    /// <summary>
    /// A Windows Runtime stream over a .NET stream. Flushing a stream already closed through its
    /// .NET side does nothing.
    /// </summary>
    class StreamAdapter : IInputStream, IOutputStream
    {
        internal readonly Stream Inner;

        internal StreamAdapter(Stream inner)
        {
            Inner = inner;
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() =>
            {
                if (Inner.CanWrite)
                    Inner.Flush();
                return true;
            }));
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    /// <summary>
    /// Bytes held in memory. GetOutputStreamAt gives a writer with its own position over the same
    /// bytes, so writing through it leaves this stream's read position where it was.
    /// </summary>
    public sealed class InMemoryRandomAccessStream : IInputStream, IOutputStream
    {
        readonly MemoryStream data = new MemoryStream();
        readonly StreamAdapter reader;

        public InMemoryRandomAccessStream()
        {
            reader = new StreamAdapter(new SharedStream(data));
        }

        internal Stream Inner
        {
            get { return reader.Inner; }
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return reader.FlushAsync();
        }

        public IOutputStream GetOutputStreamAt(ulong position)
        {
            return new StreamAdapter(new SharedStream(data) { Position = (long)position });
        }

        public void Dispose()
        {
            data.Dispose();
        }

        /// <summary>One position over bytes that other SharedStreams may also read and write.</summary>
        sealed class SharedStream : Stream
        {
            readonly MemoryStream data;
            long position;

            internal SharedStream(MemoryStream data)
            {
                this.data = data;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return data.Length; } }
            public override long Position { get { return position; } set { position = value; } }

            public override int Read(byte[] buffer, int offset, int count)
            {
                data.Position = position;
                int n = data.Read(buffer, offset, count);
                position += n;
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                data.Position = position;
                data.Write(buffer, offset, count);
                position += count;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                position = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : data.Length + offset;
                return position;
            }

            public override void SetLength(long value)
            {
                data.SetLength(value);
            }

            public override void Flush()
            {
            }
        }
    }

    /// <summary>
    /// Buffers strings (UTF-8) and writes them to the stream on StoreAsync. Disposing it closes
    /// the stream.
    /// </summary>
    public sealed class DataWriter : IDisposable
    {
        readonly IOutputStream stream;
        readonly MemoryStream pending = new MemoryStream();

        public DataWriter(IOutputStream outputStream)
        {
            stream = outputStream;
        }

        public uint WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            pending.Write(bytes, 0, bytes.Length);
            return (uint)bytes.Length;
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            return AsyncInfo.Run(token => Task.Run(() =>
            {
                Stream target = stream.AsStreamForWrite();
                uint n = (uint)pending.Length;
                pending.WriteTo(target);
                pending.SetLength(0);
                return n;
            }));
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            return AsStream(windowsRuntimeStream);
        }

        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream)
        {
            return AsStream(windowsRuntimeStream);
        }

        public static IInputStream AsInputStream(this Stream stream)
        {
            return new StreamAdapter(stream);
        }

        static Stream AsStream(object windowsRuntimeStream)
        {
            InMemoryRandomAccessStream memory = windowsRuntimeStream as InMemoryRandomAccessStream;
            return memory != null ? memory.Inner : ((StreamAdapter)windowsRuntimeStream).Inner;
        }
    }
}
