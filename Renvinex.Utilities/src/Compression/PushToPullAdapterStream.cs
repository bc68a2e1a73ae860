using System;
using System.IO;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression
{
    /// <summary>
    /// Turns a writing ("push") stream into a reading one: reading pulls data from the inner
    /// stream, writes it into <see cref="PushStream"/>, whose output comes back through this
    /// stream's <see cref="Write"/> and is handed to the reader. At the end of the inner stream the
    /// push stream is closed, so it writes what it still holds.
    /// </summary>
    public class PushToPullAdapterStream : WrapperStream
    {
        private readonly MemoryStream pending = new MemoryStream();
        private readonly byte[] inputBuffer = new byte[65536];
        private long pendingHead;
        private bool inputDone;
        private long position;

        public PushToPullAdapterStream(Stream input, Stream pushStream, bool leaveInnerStreamOpen = false)
            : base(input, leaveInnerStreamOpen)
        {
            PushStream = pushStream;
        }

        /// <summary>The stream that transforms the data; it must write into this adapter.</summary>
        public Stream PushStream { get; set; }

        public override bool CanRead => true;

        public override bool CanWrite => true;

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);
            while (pendingHead == pending.Length && !inputDone)
            {
                pending.SetLength(0);
                pendingHead = 0;
                int read = VerifyStreamIsOpen().Read(inputBuffer, 0, inputBuffer.Length);
                if (read > 0)
                {
                    PushStream.Write(inputBuffer, 0, read);
                }
                else
                {
                    inputDone = true;
                    PushStream.Close();
                }
            }

            int amount = (int)Math.Min(count, pending.Length - pendingHead);
            Buffer.BlockCopy(pending.GetBuffer(), (int)pendingHead, buffer, offset, amount);
            pendingHead += amount;
            position += amount;
            return amount;
        }

        /// <summary>Receives the output of the push stream.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            pending.Seek(0, SeekOrigin.End);
            pending.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override void Close()
        {
            if (!inputDone && PushStream != null)
            {
                inputDone = true;
                PushStream.Close();
            }
            base.Close();
        }
    }
}
