using System;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Counts the bytes read through it, and reports each read to <see cref="OnProgress"/>.
    /// </summary>
    public class ByteCounterStream : WrapperStream
    {
        public ByteCounterStream(Stream innerStream, bool leaveOpen = false)
            : base(innerStream, leaveOpen)
        {
        }

        public long BytesRead { get; private set; }

        public Action<ByteCounterStream> OnProgress { get; set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = base.Read(buffer, offset, count);
            if (read > 0)
            {
                BytesRead += read;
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
                OnProgress?.Invoke(this);
            }
            return value;
        }
    }
}
