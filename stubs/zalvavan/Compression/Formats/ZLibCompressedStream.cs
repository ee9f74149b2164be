// Stand-in for the zalvavan compression library's ZLibCompressedStream, which can't be had here: it inflates zlib data through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace zalvavan.Compression.Formats
{
	/// <summary>
	/// A read-only stream that inflates the zlib data of the stream it is built on.
	/// </summary>
	internal class ZLibCompressedStream : Stream
	{
		private readonly ZLibStream m_inflater;

		public ZLibCompressedStream(Stream compressed)
		{
			m_inflater = new ZLibStream(compressed, CompressionMode.Decompress);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return m_inflater.Read(buffer, offset, count);
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				m_inflater.Dispose();
			base.Dispose(disposing);
		}
	}
}
