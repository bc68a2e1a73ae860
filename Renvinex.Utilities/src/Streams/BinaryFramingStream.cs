using System;
using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Carries binary data over an upgraded connection ("payload/1") in frames: each write goes out as a
    /// 4-byte big-endian length followed by that many bytes, and a frame of length 0 ends the data in that
    /// direction. Reads return the frames' bytes in order and 0 after the end frame. The framing is the one
    /// this repository's server and clients use; the code shows no other.
    /// </summary>
    public class BinaryFramingStream : WrapperStream
    {
        private int remainingInFrame;
        private bool endOfData;
        private bool endWritten;

        public BinaryFramingStream(Stream innerStream, bool leaveOpen)
            : base(innerStream, leaveOpen)
        {
        }

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);
            if (endOfData || count == 0)
            {
                return 0;
            }
            if (remainingInFrame == 0)
            {
                remainingInFrame = ReadFrameLength();
                if (remainingInFrame == 0)
                {
                    endOfData = true;
                    return 0;
                }
            }
            int read = InnerStream.Read(buffer, offset, Math.Min(count, remainingInFrame));
            if (read == 0)
            {
                throw new EndOfStreamException("The connection ended inside a frame.");
            }
            remainingInFrame -= read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);
            if (count == 0)
            {
                return;
            }
            WriteFrameLength(count);
            InnerStream.Write(buffer, offset, count);
        }

        /// <summary>Writes the end frame once; the inner stream stays as the constructor says.</summary>
        public override void Close()
        {
            if (!endWritten && InnerStream != null && InnerStream.CanWrite)
            {
                endWritten = true;
                WriteFrameLength(0);
                InnerStream.Flush();
            }
            base.Close();
        }

        private int ReadFrameLength()
        {
            var header = new byte[4];
            int done = 0;
            while (done < 4)
            {
                int read = InnerStream.Read(header, done, 4 - done);
                if (read == 0)
                {
                    if (done == 0)
                    {
                        return 0;
                    }
                    throw new EndOfStreamException("The connection ended inside a frame header.");
                }
                done += read;
            }
            return (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
        }

        private void WriteFrameLength(int length)
        {
            InnerStream.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
        }
    }
}
