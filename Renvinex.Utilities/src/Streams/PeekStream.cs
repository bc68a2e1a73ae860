using System;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Lets a reader look at the start of a stream and then read it again from the start: while
    /// peeking, the bytes read are kept in <see cref="PeekedData"/>; after <see cref="StopPeeking"/>
    /// they are read once more before the rest of the inner stream.
    /// </summary>
    public class PeekStream : WrapperStream
    {
        private bool peeking = true;
        private int replayPosition;

        public PeekStream(Stream innerStream, int peekSize, bool leaveInnerStreamOpen = false)
            : base(innerStream, leaveInnerStreamOpen)
        {
            PeekedData = new MemoryStream(peekSize);
        }

        /// <summary>The bytes read while peeking.</summary>
        public MemoryStream PeekedData { get; }

        public override bool CanSeek => false;

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>Ends peeking: the next reads return the peeked bytes again, then the rest of the stream.</summary>
        public void StopPeeking()
        {
            peeking = false;
            replayPosition = 0;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!peeking && replayPosition < PeekedData.Length)
            {
                int replayed = (int)Math.Min(count, PeekedData.Length - replayPosition);
                Buffer.BlockCopy(PeekedData.GetBuffer(), replayPosition, buffer, offset, replayed);
                replayPosition += replayed;
                return replayed;
            }
            int read = base.Read(buffer, offset, count);
            if (peeking && read > 0)
            {
                PeekedData.Write(buffer, offset, read);
            }
            return read;
        }
    }
}
