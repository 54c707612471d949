using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZalroTra.GuiTest.Util
{
    /// <summary>
    /// Reads from the source and writes every byte read to the copy as well (the copy may be null).
    /// Neither stream is closed with this one.
    /// </summary>
    internal class SplittingStream : Stream
    {
        private readonly Stream source;
        private readonly Stream copy;

        internal SplittingStream(Stream source, Stream copy)
        {
            this.source = source;
            this.copy = copy;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            copy?.Write(buffer, offset, read);
            return read;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            int read = await source.ReadAsync(buffer, offset, count, cancellationToken);
            if (copy != null) await copy.WriteAsync(buffer, offset, read, cancellationToken);
            return read;
        }

        public override void Flush() => copy?.Flush();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
