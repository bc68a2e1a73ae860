using System;
using System.Diagnostics;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// A source of data for speed tests: reads give the pattern over and over (zeroes where there
    /// is none) until the time from the first read has run out, then the end of the stream.
    /// </summary>
    public class FireHoseStream : Stream
    {
        private readonly TimeSpan duration;
        private readonly byte[] pattern;
        private readonly Stopwatch stopwatch = new Stopwatch();
        private int patternPosition;
        private long position;
        private long length = long.MaxValue;

        public FireHoseStream(TimeSpan duration, byte[] pattern = null)
        {
            this.duration = duration;
            this.pattern = pattern == null || pattern.Length == 0 ? new byte[65536] : pattern;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>The length reported (for progress); it does not end the stream.</summary>
        public override long Length => length;

        public override long Position
        {
            get => position;
            set => throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            length = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!stopwatch.IsRunning)
            {
                stopwatch.Start();
            }
            if (stopwatch.Elapsed >= duration)
            {
                return 0;
            }
            int done = 0;
            while (done < count)
            {
                int amount = Math.Min(count - done, pattern.Length - patternPosition);
                Buffer.BlockCopy(pattern, patternPosition, buffer, offset + done, amount);
                done += amount;
                patternPosition = (patternPosition + amount) % pattern.Length;
            }
            position += done;
            return done;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
