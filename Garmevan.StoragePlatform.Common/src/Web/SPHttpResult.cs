/*
 * Parses an HTTP response read straight from a stream. The constructor consumes the status line
 * and header block, records the headers it cares about, and layers wrappers over the body so that
 * ResponseStream yields decoded bytes. The layers go from the raw stream, to a chunked decoder
 * when Transfer-Encoding is chunked, to a length-bounded segment for a compressed body of known
 * length, to an lz4, deflate or gzip decompressor. Callers check ThrowIfError, then read
 * ResponseStream or call Deserialize. Disposing the result releases the object passed in as
 * disposable, not the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Properties;
using Newtonsoft.Json;
using NLog;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Extensions = Renvinex.Utilities.Streams.Extensions;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// Represents the http result of an http request.
    /// Common to all communication methods
    /// </summary>
    public class SPHttpResult : IDisposable
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static readonly, so it is read once when the type is initialised; when true, Deserialize
        /// logs each response body unless the caller passes doNotLog.
        /// </summary>
        public static readonly bool logPayload = AppDotConfig.GetAppSetting("LogApiPayload", false);

        private IDisposable disposable;

        public SPHttpResult ( Stream responseStream, IDisposable disposable )
        {
            this.ResponseStream = responseStream;
            this.disposable = disposable;

            var statusLineString = responseStream.ReadHttpHeaderLine();
            if ( string.IsNullOrWhiteSpace( statusLineString ) )
            {
                throw new HttpParseException( "Incorrect HTTP response : The first line is empty" );
            }
            // For "HTTP/1.1 200 OK" (15 characters) the code is the three characters at index 9,
            // "200", and the description starts at index 13, "OK". The minimum length of 13 keeps
            // both Substring calls in range; a line of exactly 13 characters gives an empty
            // description.
            if ( statusLineString.Length < 13 || !statusLineString.StartsWith( "HTTP" ) )
            {
                throw new HttpParseException( "Incorrect HTTP response: " + statusLineString );
            }

            this.StatusCode = (HttpStatusCode)statusLineString.Substring( 9, 3 ).ToInt( 0 );
            this.StatusDescription = statusLineString.Substring( 13 );

            ResponseHeaders = responseStream.ReadHeaderLines();

            string contentLengthStr;
            // ContentLength stays 0 when the header is absent or blank; Deserialize then returns
            // default and ThrowIfError reads no body.
            if ( ResponseHeaders.TryGetValue( "Content-Length", out contentLengthStr ) && !string.IsNullOrWhiteSpace( contentLengthStr ) )
            {
                ContentLength = contentLengthStr.ToLong( 0 );
            }

            string contentType;
            if ( ResponseHeaders.TryGetValue( "Content-Type", out contentType ) && !contentType.IsNullOrWhiteSpace() )
            {
                ContentType = contentType;
            }

            string transferEncoding;
            // Both the local and the property are replaced, so every wrapper added below decodes
            // the chunk framing first.
            if ( ResponseHeaders.TryGetValue( "Transfer-Encoding", out transferEncoding ) && transferEncoding.SameText( "chunked" ) )
            {
                responseStream = new HttpChunkedRequestStream( responseStream, true );
                ResponseStream = responseStream;
            }

            string contentEncoding;
            if ( ResponseHeaders.TryGetValue( "Content-Encoding", out contentEncoding ) && !contentEncoding.IsNullOrWhiteSpace() )
            {
                ContentEcoding = contentEncoding;

                // A body of known length is bounded first, so a decompressor stops at its end and
                // does not read on into the next response on the connection.
                if ( ContentLength > 0 && !( responseStream is HttpChunkedRequestStream ) )
                {
                    // Chunked bodies skip the segment because their chunk framing already marks
                    // where the body ends.
                    responseStream = new SegmentStream( responseStream, ContentLength, true );
                }

                // Lower-casing makes the match case-insensitive. An encoding not listed leaves
                // ResponseStream as set above, without the segment bound.
                switch (ContentEcoding.ToLowerInvariant())
                {
                    case "lz4":
                        // The decompression wrappers are built on responseStream, which is
                        // already the chunked wrapper when the body is chunked.
                        ResponseStream = responseStream.Decompress( true );
                        break;
                    case "deflate":
                        // The third argument of DeflateStream and GZipStream is leaveOpen, so
                        // disposing ResponseStream does not close the stream underneath.
                        ResponseStream = new System.IO.Compression.DeflateStream(responseStream, CompressionMode.Decompress, true);
                        break;
                    case "gzip":
                        ResponseStream = new GZipStream(responseStream, CompressionMode.Decompress, true);
                        break;
                }
            }

            string lastModifiedStr;
            if ( ResponseHeaders.TryGetValue( "Last-Modified", out lastModifiedStr ) )
            {
                LastModified = lastModifiedStr == null ? null : lastModifiedStr.ToDateTime( "r" );
            }
        }

        public DateTime? LastModified { get; set; }
        public long ContentLength { get; set; }
        public string ContentType { get; set; }
        public string ContentEcoding { get; set; }
        public Stream ResponseStream { get; }
        public Dictionary<string, string> ResponseHeaders { get; }
        public HttpStatusCode StatusCode { get; set; }
        public string StatusDescription { get; set; }


        /// <summary>
        /// Throws <see cref="RemoteServerException"/> for an error status (400 and above); the servers
        /// answer an account locked by another task with 423 (Locked).
        /// </summary>
        public void ThrowIfError ( object context )
        {
            int status = (int)StatusCode;
            if ( status >= 400 )
            {
                // The body is read so that the connection can carry the next request.
                if ( ContentLength > 0 )
                {
                    ResponseStream.ReadBytes( (int)ContentLength );
                }
                // The exception name is passed only for 423; every other error status passes null
                // there.
                throw new RemoteServerException( status, StatusDescription, status == 423 ? nameof( AccountLockedException ) : null, null, context );
            }
        }

        /// <summary>
        /// Reads until the stream reports its end; for a compressed body of known length, the
        /// segment wrapper from the constructor makes that end fall at the body's end.
        /// </summary>
        private static byte[] ReadAll ( Stream stream )
        {
            using ( var buffer = new MemoryStream() )
            {
                stream.CopyTo( buffer );
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Releases only the object given to the constructor and then clears it, so a repeated call
        /// does nothing; ResponseStream and its wrappers are not disposed here.
        /// </summary>
        public void Dispose ()
        {
            if ( disposable != null )
            {
                disposable.Dispose();
                disposable = null;
            }
        }

        /// <summary>
        /// Reads the whole body into memory and logs it when enabled. It then parses the body as
        /// JSON when Content-Type says application/json, and otherwise uses the stream's
        /// Deserialize extension.
        /// </summary>
        public T Deserialize<T> ( bool doNotLog = false )
        {
            // A missing or zero Content-Length yields default( T ) without reading the stream.
            if ( this.ContentLength <= 0 ) return default( T );

            // Content-Length counts compressed bytes, so a gzip or deflate body is read to its end
            // rather than by that count; other streams read exactly ContentLength bytes.
            var body = this.ResponseStream is GZipStream || this.ResponseStream is System.IO.Compression.DeflateStream
                ? ReadAll( this.ResponseStream )
                : this.ResponseStream.ReadBytes( (int)this.ContentLength );
            using ( var mem = new MemoryStream( body ) )
            {
                try
                {
                    if ( logPayload && !doNotLog )
                    {
                        logger.Info( "API response from {0}: {1}", Globals.CallContext?.RemoteAddress, mem.ReadToEndAsString() );
                        mem.Position = 0;
                    }

                    if ( ContentType != null && ContentType.StartsWith( "application/json", StringComparison.OrdinalIgnoreCase ) )
                    {
                        return JsonConvert.DeserializeObject<T>( mem.ReadToEndAsString() );
                    }

                    return mem.Deserialize<T>();
                }
                catch ( Exception e )
                {
                    // Rewound because parsing may have left the position anywhere; the raw body is
                    // logged and the original exception is rethrown.
                    mem.Position = 0;
                    if ( !doNotLog ) logger.Error( e, "Error deserializing API response payload: {0}", mem.ReadToEndAsString() );
                    throw;
                }
            }
        }
    }
}
