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

        public BufferStream(Stream innerStream, bool leaveInnerStreamOpen = false, int bufferSize = 64 * 1024)
            : base(innerStream, leaveInnerStreamOpen)
        {
            buffered = new BufferedStream(innerStream, bufferSize);
            HasOwnBuffer = true;
        }

        public override long Position
        {
            get => buffered.Position;
            set => buffered.Position = value;
        }

        public override long Length => buffered.Length;

        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyStreamIsOpen();
            return buffered.Read(buffer, offset, count);
        }

        public override int ReadByte()
        {
            VerifyStreamIsOpen();
            return buffered.ReadByte();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            VerifyStreamIsOpen();
            buffered.Write(buffer, offset, count);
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
