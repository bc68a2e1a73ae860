using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Counts the bytes through it (as <see cref="ByteCounterStream"/>) and holds the transfer to a
    /// rate: before each read or write it asks its callback for the limit in bytes a second (0 for
    /// none), and waits where the bytes since the limit last changed went faster.
    /// </summary>
    public class ThrottleStream : ByteCounterStream
    {
        private readonly Func<ThrottleStream, int> getMaxBytesPerSecond;
        private readonly Stopwatch window = new Stopwatch();
        private long windowBytes;

        public ThrottleStream(Func<ThrottleStream, int> getMaxBytesPerSecond, Stream innerStream, bool leaveOpen = false)
            : base(innerStream, leaveOpen)
        {
            this.getMaxBytesPerSecond = getMaxBytesPerSecond;
        }

        /// <summary>The limit in force, in bytes a second; 0 for none.</summary>
        public int MaxBytesPerSecond { get; private set; }

        public bool ThrottleOnRead { get; set; } = true;

        public bool ThrottleOnWrite { get; set; } = true;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (ThrottleOnRead)
            {
                UpdateLimit();
            }
            int read = base.Read(buffer, offset, count);
            if (ThrottleOnRead)
            {
                Wait(read);
            }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (ThrottleOnWrite)
            {
                UpdateLimit();
            }
            base.Write(buffer, offset, count);
            if (ThrottleOnWrite)
            {
                Wait(count);
            }
        }

        private void UpdateLimit()
        {
            int limit = getMaxBytesPerSecond?.Invoke(this) ?? 0;
            if (limit != MaxBytesPerSecond)
            {
                MaxBytesPerSecond = limit;
                window.Restart();
                windowBytes = 0;
            }
            else if (!window.IsRunning)
            {
                window.Start();
            }
        }

        private void Wait(int bytes)
        {
            windowBytes += bytes;
            if (MaxBytesPerSecond <= 0 || bytes <= 0)
            {
                return;
            }
            double due = windowBytes * 1000.0 / MaxBytesPerSecond;
            double ahead = due - window.Elapsed.TotalMilliseconds;
            if (ahead > 0)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(ahead));
            }
        }
    }
}
