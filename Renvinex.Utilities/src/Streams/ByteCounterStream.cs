using System;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Counts the bytes read and written through it, and reports each read or write to
    /// <see cref="OnProgress"/>.
    /// </summary>
    public class ByteCounterStream : WrapperStream
    {
        public delegate void StreamProgressDelegate(ByteCounterStream sender);

        public ByteCounterStream(Stream innerStream, bool leaveOpen = false)
            : base(innerStream, leaveOpen)
        {
        }

        public long BytesRead { get; private set; }

        public long BytesWritten { get; private set; }

        /// <summary>The bytes of the read that was reported last.</summary>
        public long BytesReadDelta { get; private set; }

        /// <summary>When above 0, no read asks the inner stream for more bytes than this.</summary>
        public int MaxBytesPerRead { get; set; }

        public StreamProgressDelegate OnProgress { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (MaxBytesPerRead > 0 && count > MaxBytesPerRead)
            {
                count = MaxBytesPerRead;
            }
            int read = base.Read(buffer, offset, count);
            if (read > 0)
            {
                BytesRead += read;
                BytesReadDelta = read;
                OnProgress?.Invoke(this);
            }
            return read;
        }

        public override int ReadByte()
        {
            int value = VerifyStreamIsOpen().ReadByte();
            if (value >= 0)
            {
                BytesRead++;
                BytesReadDelta = 1;
                OnProgress?.Invoke(this);
            }
            return value;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
            if (count > 0)
            {
                BytesWritten += count;
                OnProgress?.Invoke(this);
            }
        }

        public override void WriteByte(byte value)
        {
            VerifyStreamIsOpen().WriteByte(value);
            BytesWritten++;
            OnProgress?.Invoke(this);
        }
    }
}
