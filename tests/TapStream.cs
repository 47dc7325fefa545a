/*
 * Wraps a stream so that a test can record every outgoing report and alter incoming ones. Each
 * Write copies its slice into the shared list and then forwards it. Each Read fills the buffer
 * from the inner stream before the optional callback changes it. Disposing also disposes the
 * wrapped stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tests
{
	/// <summary>
	/// Passes reports through to a headset handle, keeping each report written and changing each
	/// report read as the test says.
	/// </summary>
	class TapStream : Stream
	{
		private readonly Stream inner;
		private readonly List<byte[]> written;
		private readonly Action<byte[]> changeRead;

		public TapStream(Stream inner, List<byte[]> written, Action<byte[]> changeRead = null)
		{
			this.inner = inner;
			this.written = written;
			this.changeRead = changeRead;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Copying only offset to offset+count means that later reuse of the caller's buffer
			// cannot change a recorded report.
			written.Add(buffer.Skip(offset).Take(count).ToArray());
			inner.Write(buffer, offset, count);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = inner.Read(buffer, offset, count);
			// The callback gets the whole buffer, indexed from its start rather than from offset,
			// and it runs even when zero bytes were read.
			changeRead?.Invoke(buffer);
			return read;
		}

		protected override void Dispose(bool disposing)
		{
			inner.Dispose();
			base.Dispose(disposing);
		}

		public override bool CanRead { get { return true; } }
		/// <summary>
		/// The stream cannot seek, so Length, Position, Seek and SetLength all throw.
		/// </summary>
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
