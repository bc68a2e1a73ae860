using System;
using System.IO;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// A write-only stream over a response's body: the first write (or the close, where nothing was
    /// written) sends the status line and headers, and what is written then goes straight to the
    /// connection.
    /// </summary>
    public class SPHttpResponseStream : Stream
    {
        private readonly SPHttpResponse response;
        private Stream content;
        private long written;

        public SPHttpResponseStream(SPHttpResponse response)
        {
            this.response = response ?? throw new ArgumentNullException(nameof(response));
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => written;
            set => throw new NotSupportedException();
        }

        private Stream Content => content ?? (content = response.WriteHeadersAndReturnContentStream());

        public override void Write(byte[] buffer, int offset, int count)
        {
            Content.Write(buffer, offset, count);
            written += count;
        }

        public override void Flush()
        {
            content?.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Content.Flush();
            }

            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
