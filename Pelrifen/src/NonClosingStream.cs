using System.IO;

namespace Pelrifen
{
	/// <summary>
	/// Passes everything on to an inner stream, except that closing or disposing it leaves the
	/// inner stream open (it is flushed instead), so that a reader or writer over it can be
	/// disposed while the stream stays in use.
	/// </summary>
	public sealed class NonClosingStream : Stream
	{
		private readonly Stream stream;

		public NonClosingStream(Stream stream)
		{
			this.stream = stream;
		}

		public override bool CanRead => stream.CanRead;
		public override bool CanSeek => stream.CanSeek;
		public override bool CanWrite => stream.CanWrite;
		public override long Length => stream.Length;

		public override long Position
		{
			get => stream.Position;
			set => stream.Position = value;
		}

		public override void Flush() => stream.Flush();
		public override int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
		public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);
		public override void SetLength(long value) => stream.SetLength(value);
		public override void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);

		protected override void Dispose(bool disposing)
		{
			if (disposing && stream.CanWrite) stream.Flush();
			base.Dispose(disposing);
		}
	}
}
