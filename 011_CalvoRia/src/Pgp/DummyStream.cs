/*
 * Acts as a stream that holds nothing: it claims to be readable, seekable and writable, yet Length
 * and Position report 0, Read and Seek return -1, setting Position throws NotSupportedException,
 * and Close, Flush, SetLength and both Write overloads do nothing.
 */
using System;
using System.IO;

namespace CalvoRia.Pgp
{
	class DummyStream : Stream
	{
		public override void Close()
		{
			// do nothing
		}

		public sealed override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public sealed override bool CanSeek
		{
			get
			{
				return true;
			}
		}

		public sealed override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		public override void Flush()
		{
			// do nothing
		}

		public sealed override long Length
		{
			get
			{
				return 0;
			}
		}

		public sealed override long Position
		{
			get
			{
				return 0;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public sealed override int Read(byte[] buffer, int offset, int count) 
		{
			return -1;   
		}

		public sealed override long Seek(long offset, SeekOrigin origin)
		{
			return -1;
		}
		

		public sealed override void SetLength(long value)
		{
			// do nothing
		}
		
		public override void Write(byte[] buffer, int offset, int count)
		{
			//do nothing
		}

		/// <summary>
		/// Not a Stream override; the params form lets callers pass bytes directly, and they are
		/// discarded too.
		/// </summary>
		public virtual void Write(params byte[] buffer)
		{
			//do nothing
		}
	}
}
