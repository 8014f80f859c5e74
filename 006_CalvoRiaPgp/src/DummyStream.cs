using System;
using System.IO;

namespace CalvoRia.Pgp {
    /// <summary>
    /// Sink stream that discards everything written to it. It is used where content must be
    /// produced but not kept.
    /// </summary>
    internal class DummyStream : Stream {
        public sealed override bool CanRead {
            // This is a lie, but a harmless one.
            get { return true; }
        }

        public sealed override bool CanSeek {
            // This is a lie, but a harmless one.
            get { return true; }
        }

        public sealed override bool CanWrite {
            // This is a lie, but a harmless one.
            get { return true; }
        }

        /// <summary>
        /// Close only passes on to the base Dispose, which calls the no-op override below.
        /// </summary>
        public void Close() {
            base.Dispose();
        }

        /// <summary>
        /// Nothing is held, so there is nothing to release.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // Do nothing.
        }

        public override void Flush() {
            // Do nothing.
        }

        /// <summary>
        /// The stream always reports itself as empty, however much has been written to it.
        /// </summary>
        public sealed override long Length {
            get { return 0; }
        }

        public sealed override long Position {
            get { return 0; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// No data is ever produced.
        /// </summary>
        public sealed override int Read(byte[] buffer, int offset, int count) {
            return -1; // Always say that we've reached the end of the stream.
        }

        public sealed override long Seek(long offset, SeekOrigin origin) {
            return -1;
        }

        public sealed override void SetLength(long value) {
            // Do nothing.
        }

        /// <summary>
        /// Written bytes are dropped, and the arguments are not checked.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) {
            // Do nothing.
        }

        /// <summary>
        /// A params overload that accepts byte arrays and drops them the same way.
        /// </summary>
        public virtual void Write(params byte[] buffer) {
            // Do nothing.
        }
    }
}
