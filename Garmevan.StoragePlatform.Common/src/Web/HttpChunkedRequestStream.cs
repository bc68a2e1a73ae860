/*
 * Decodes or encodes an HTTP chunked body over an inner stream. Read takes a hex size line, drops
 * any ";" extension, then returns at most that many bytes per call, keeping the rest in
 * chunkRemaining across calls. A size of 0 reads the trailer up to its empty line and sets
 * finished, so later reads return 0. Write sends each non-empty buffer as one chunk, and WriteEnd
 * must be called to send the closing zero chunk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// Reads a body sent with "Transfer-Encoding: chunked", or writes one: each chunk is its length
    /// in hex on a line, then the data and a line end; a chunk of length 0 ends the body.
    /// </summary>
    public class HttpChunkedRequestStream : Stream
    {
        private readonly Stream inner;
        private readonly bool leaveOpen;
        /// <summary>
        /// Bytes of the current chunk not yet returned; 0 means the next Read starts by reading a
        /// size line.
        /// </summary>
        private long chunkRemaining;
        /// <summary>
        /// Set after the last chunk is read or written, so Read returns 0 and WriteEnd does
        /// nothing.
        /// </summary>
        private bool finished;

        public HttpChunkedRequestStream(Stream inner, bool leaveOpen)
        {
            this.inner = inner;
            this.leaveOpen = leaveOpen;
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (finished || count == 0)
            {
                return 0;
            }

            if (chunkRemaining == 0)
            {
                string sizeLine = ReadLine();
                int extension = sizeLine.IndexOf(';');
                if (extension >= 0)
                {
                    sizeLine = sizeLine.Substring(0, extension);
                }

                // Example: the line "1a;name=x" becomes "1a" and parses as 26.
                if (!long.TryParse(sizeLine.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out chunkRemaining))
                {
                    throw new HttpParseException("Invalid chunk size: " + sizeLine);
                }

                if (chunkRemaining == 0)
                {
                    // The trailer ends with an empty line.
                    while (ReadLine().Length > 0)
                    {
                    }

                    finished = true;
                    return 0;
                }
            }

            // Capping at the chunk's remaining length keeps the line end after the data out of the
            // caller's buffer.
            int read = inner.Read(buffer, offset, (int)Math.Min(count, chunkRemaining));
            // If the inner stream ends inside a chunk, this throws rather than let a short body
            // pass as complete.
            if (read == 0)
            {
                throw new EndOfStreamException("The chunked body ended early");
            }

            chunkRemaining -= read;
            if (chunkRemaining == 0)
            {
                // Consumes the line end after the chunk's data, so the next call starts at a size
                // line.
                ReadLine();
            }

            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // A zero-length chunk would mark the end of the body, so an empty write sends nothing.
            if (count == 0)
            {
                return;
            }

            // Example: a count of 300 gives the header "12C\r\n".
            byte[] header = Encoding.ASCII.GetBytes(count.ToString("X", CultureInfo.InvariantCulture) + "\r\n");
            inner.Write(header, 0, header.Length);
            inner.Write(buffer, offset, count);
            inner.Write(CrLf, 0, 2);
        }

        private static readonly byte[] CrLf = { (byte)'\r', (byte)'\n' };

        /// <summary>Writes the last chunk that ends the body.</summary>
        public void WriteEnd()
        {
            if (finished)
            {
                return;
            }

            byte[] end = Encoding.ASCII.GetBytes("0\r\n\r\n");
            inner.Write(end, 0, end.Length);
            inner.Flush();
            finished = true;
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            int b;
            // Stops at a line feed or at the end of the stream and drops carriage returns. Bare
            // "\n" lines are also read, and at the end of the stream an empty line ends the
            // trailer loop.
            while ((b = inner.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }

            return line.ToString();
        }

        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Dispose does not call WriteEnd; the inner stream is closed only when leaveOpen is
            // false.
            if (disposing && !leaveOpen)
            {
                inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
