using System.IO;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Reads an input stream and writes each byte read also to a copy stream, so data can be
    /// stored as it is received while it is processed. Closing it closes the streams that are not
    /// left open.
    /// </summary>
    public class SplitterStream : WrapperStream
    {
        private Stream copyStream;
        private readonly bool leaveCopyStreamOpen;

        public SplitterStream(Stream inputStream, Stream copyStream)
            : this(inputStream, false, copyStream, false)
        {
        }

        public SplitterStream(Stream inputStream, bool leaveInputStreamOpen, Stream copyStream, bool leaveCopyStreamOpen)
            : base(inputStream, leaveInputStreamOpen)
        {
            this.copyStream = copyStream;
            this.leaveCopyStreamOpen = leaveCopyStreamOpen;
        }

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = base.Read(buffer, offset, count);
            if (read > 0)
            {
                copyStream.Write(buffer, offset, read);
            }
            return read;
        }

        public override int ReadByte()
        {
            var one = new byte[1];
            return Read(one, 0, 1) == 1 ? one[0] : -1;
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();

        public override void Close()
        {
            Stream copy = copyStream;
            copyStream = null;
            try
            {
                if (copy != null)
                {
                    copy.Flush();
                    if (!leaveCopyStreamOpen)
                    {
                        copy.Close();
                    }
                }
            }
            finally
            {
                base.Close();
            }
        }
    }
}
