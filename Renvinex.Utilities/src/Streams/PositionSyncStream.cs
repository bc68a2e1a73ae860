using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Reads a stream and moves a second stream along by the same number of bytes, so both stay
    /// at the same position (the old data under a file that stands in for a patch).
    /// </summary>
    public class PositionSyncStream : WrapperStream
    {
        private readonly Stream syncStream;

        public PositionSyncStream(Stream innerStream, Stream syncStream, bool leaveInnerStreamOpen)
            : base(innerStream, leaveInnerStreamOpen)
        {
            this.syncStream = syncStream;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = base.Read(buffer, offset, count);
            if (read > 0)
            {
                syncStream.Skip(read);
            }
            return read;
        }
    }
}
