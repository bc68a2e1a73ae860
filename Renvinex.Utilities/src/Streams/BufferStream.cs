using System;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Buffers the reads and writes of an inner stream (see <see cref="Extensions.Buffer(Stream, bool, int)"/>).
    /// </summary>
    public class BufferStream : WrapperStream
    {
        private readonly BufferedStream buffered;

        // Bytes read or written through this wrapper: the position of a stream whose inner stream cannot seek.
        private long transferred;

        public BufferStream(Stream innerStream, bool leaveInnerStreamOpen = false, int bufferSize = 64 * 1024)
            : base(innerStream, leaveInnerStreamOpen)
        {
            buffered = new BufferedStream(innerStream, bufferSize);
            HasOwnBuffer = true;
        }

        public override long Position
        {
            get => buffered.CanSeek ? buffered.Position : transferred;
            set => buffered.Position = value;
        }

        public override long Length => buffered.Length;

        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyStreamIsOpen();
            int read = buffered.Read(buffer, offset, count);
            transferred += read;
            return read;
        }

        public override int ReadByte()
        {
            VerifyStreamIsOpen();
            int value = buffered.ReadByte();
            if (value >= 0)
                transferred++;
            return value;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            VerifyStreamIsOpen();
            buffered.Write(buffer, offset, count);
            transferred += count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            VerifyStreamIsOpen();
            return buffered.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            VerifyStreamIsOpen();
            buffered.SetLength(value);
        }

        public override void Flush()
        {
            if (InnerStream != null)
            {
                buffered.Flush();
            }
        }

        public override void Close()
        {
            if (InnerStream != null)
            {
                // Writes what the buffer holds; the inner stream is closed (or left open) by the wrapper.
                buffered.Flush();
            }
            base.Close();
        }
    }
}
