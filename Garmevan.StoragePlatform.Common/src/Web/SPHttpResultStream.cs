/*
 * Exposes a pending request's response as a readable stream whose headers are parsed lazily. On
 * the first Read, unless a wrapper in the network chain signals cancellation, it asks the request
 * for a headers-only response and swaps its inner stream for that response's decoded
 * ResponseStream. After that, reads pass straight through. Closing disposes the request before the
 * base stream.
 */
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common.Web
{
    public class SPHttpResultStream : WrapperStream
    {
        private readonly SPHttpPendingRequest request;
        private bool headersWereRead;

        public SPHttpResultStream ( SPHttpPendingRequest request )
            : base( request.NetworkStream, true )
        {
            this.request = request;
        }

        public override int Read ( byte[] buffer, int offset, int count )
        {
            if ( !headersWereRead )
            {
                if ( RequestWasCancelled() ) return 0;

                EnsureHeadersWereRead();
            }

            return base.Read( buffer, offset, count );
        }

        public override void Close ()
        {
            request.Dispose();
            base.Close();
        }

        private void EnsureHeadersWereRead ()
        {
            if ( headersWereRead ) return;

            var result = request.GetResponse( readHeadersOnly: true );
            InnerStream = result.ResponseStream;
            headersWereRead = true;
        }

        /// <summary>
        /// Walks the wrapper chain from the network stream inward; any layer flagged
        /// ReturnZeroOnNextRead makes the first Read return 0 without reading headers.
        /// </summary>
        private bool RequestWasCancelled ()
        {
            var currentStream = request.NetworkStream as WrapperStream;
            while ( currentStream != null )
            {
                if ( currentStream.ReturnZeroOnNextRead ) return true;

                currentStream = currentStream.InnerStream as WrapperStream;
            }

            return false;
        }

    }
}
