using System;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Reads at most a given number of bytes of an inner stream, from its position.
    /// </summary>
    public class SegmentStream : WrapperStream
    {
        private readonly long length;
        private long position;

        public SegmentStream(Stream innerStream, long length, bool leaveInnerStreamOpen)
            : base(innerStream, leaveInnerStreamOpen)
        {
            this.length = length;
        }

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => length;

        public override long Position
        {
            get => position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = VerifyStreamIsOpen().Read(buffer, offset, (int)Math.Min(count, length - position));
            position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
