using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using Microsoft.ApplicationInsights.DataContracts;
using Newtonsoft.Json;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// An HTTP/1.1 request read by the comms manager from a client connection: its request line,
    /// headers, credentials and a body stream bounded by its length or chunks.
    /// </summary>
    public class SPHttpRequest
    {
        private string path;

        /// <summary>
        /// Reads the request line and the headers from the stream; null when the connection closed
        /// before a request started. firstByte is the first byte when the caller has already read it.
        /// </summary>
        public static SPHttpRequest Read(Stream networkStream, int? firstByte = null)
        {
            // Line ends between requests are skipped; a closed connection gives no request.
            int first = firstByte ?? networkStream.ReadByte();
            while (first == '\r' || first == '\n')
            {
                first = networkStream.ReadByte();
            }

            if (first < 0)
            {
                return null;
            }

            string requestLine = (char)first + networkStream.ReadHttpHeaderLine();
            string[] parts = requestLine.Split(' ');
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                throw new HttpParseException("Incorrect HTTP request: " + requestLine);
            }

            var request = new SPHttpRequest
            {
                NetworkStream = networkStream,
                HttpMethod = parts[0].ToUpperInvariant(),
                RequestUri = parts[1],
                ProtocolVersion = parts[2],
                RequestHeaders = networkStream.ReadHeaderLines()
            };
            request.ParseUri();
            request.ParseHeaders();
            return request;
        }

        public Stream NetworkStream { get; private set; }

        /// <summary>GET, PUT, POST, DELETE ... in upper case.</summary>
        public string HttpMethod { get; set; }

        /// <summary>The path and query as the request line gave them.</summary>
        public string RequestUri { get; private set; }

        /// <summary>HTTP/1.0 or HTTP/1.1.</summary>
        public string ProtocolVersion { get; private set; }

        /// <summary>The path without the query, URL-decoded.</summary>
        public string Path
        {
            get => path;
            set
            {
                path = value;
                PathLowerCase = value?.ToLowerInvariant();
            }
        }

        public string PathLowerCase { get; set; }

        /// <summary>The route that the request was handed on under, e.g. /api/logs.</summary>
        public string BasePath { get; set; } = string.Empty;

        /// <summary>The path segments after <see cref="BasePath"/>, URL-decoded.</summary>
        public string[] RequestLevels { get; set; } = new string[0];

        /// <summary>The query as sent, without the '?'.</summary>
        public string QueryStringEncoded { get; private set; } = string.Empty;

        /// <summary>The query parameters, decoded, by name in any case.</summary>
        public Dictionary<string, string> QueryParams { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The headers by name in any case.</summary>
        public Dictionary<string, string> RequestHeaders { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Host { get; set; }
        public string Accept { get; set; }
        public string ContentType { get; set; }
        public string UserAgent { get; set; }
        public long ContentLength { get; set; }
        public bool KeepAlive { get; set; }

        /// <summary>The session id from the Session header, the query or the cookie.</summary>
        public string SessionId { get; set; }

        /// <summary>The user name and password of Basic authentication, or of the query.</summary>
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>The decoded bytes of the Basic authorization header (user:password in ISO-8859-1).</summary>
        public byte[] AuthorizationHeaderBytes { get; private set; }

        public UserAgentInfo UserAgentInfo { get; set; }

        /// <summary>The body: bounded by Content-Length, or the chunks of a chunked body.</summary>
        public Stream InputStream { get; set; }

        /// <summary>True when the request is not to be tracked as telemetry of its own.</summary>
        public bool HideTelemetry { get; set; }

        public RequestTelemetry Telemetry { get; set; }

        private void ParseUri()
        {
            string uri = RequestUri;
            if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // An absolute URI (as a proxy is sent) keeps only its path and query.
                var absolute = new Uri(uri);
                uri = absolute.PathAndQuery;
            }

            int query = uri.IndexOf('?');
            Path = Uri.UnescapeDataString(query < 0 ? uri : uri.Substring(0, query));
            if (query >= 0)
            {
                QueryStringEncoded = uri.Substring(query + 1);
                foreach (string pair in QueryStringEncoded.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equals = pair.IndexOf('=');
                    string name = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                    string value = equals < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
                    QueryParams[name] = value;
                }
            }

            RequestLevels = Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private void ParseHeaders()
        {
            Host = RequestHeaders.TryGetValue("Host", out var host) ? host : null;
            // Without the header the handlers read an empty Accept (the default form, data contract XML).
            Accept = RequestHeaders.TryGetValue("Accept", out var accept) ? accept : string.Empty;
            ContentType = RequestHeaders.TryGetValue("Content-Type", out var contentType) ? contentType : null;
            UserAgent = RequestHeaders.TryGetValue("User-Agent", out var userAgent) ? userAgent : null;
            if (!string.IsNullOrEmpty(UserAgent))
            {
                UserAgentInfo = new UserAgentInfo(UserAgent);
            }

            ContentLength = RequestHeaders.TryGetValue("Content-Length", out var length) && long.TryParse(length, out long contentLength) ? contentLength : 0;

            RequestHeaders.TryGetValue("Connection", out var connection);
            KeepAlive = ProtocolVersion == "HTTP/1.1"
                ? !"close".Equals(connection, StringComparison.OrdinalIgnoreCase)
                : "keep-alive".Equals(connection, StringComparison.OrdinalIgnoreCase);

            if (RequestHeaders.TryGetValue("Transfer-Encoding", out var transferEncoding) && "chunked".Equals(transferEncoding, StringComparison.OrdinalIgnoreCase))
            {
                InputStream = new HttpChunkedRequestStream(NetworkStream, true);
                ContentLength = -1;
            }
            else if (!RequestHeaders.ContainsKey("Content-Length") && (HttpMethod == "PUT" || HttpMethod == "POST" || HttpMethod == "PATCH"))
            {
                // A body sent without a length (the servers' own proxies stream framed bodies so) is the rest of the
                // connection: read until the handler stops, and the connection serves no further request.
                InputStream = new ContentLengthStream(NetworkStream, long.MaxValue);
                ContentLength = -1;
                KeepAlive = false;
            }
            else
            {
                InputStream = new ContentLengthStream(NetworkStream, ContentLength);
            }

            if (RequestHeaders.TryGetValue("Authorization", out var authorization) && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    AuthorizationHeaderBytes = Convert.FromBase64String(authorization.Substring(6).Trim());
                    string credentials = Encoding.UTF8.GetString(AuthorizationHeaderBytes);
                    int colon = credentials.IndexOf(':');
                    UserName = colon < 0 ? credentials : credentials.Substring(0, colon);
                    Password = colon < 0 ? null : credentials.Substring(colon + 1);
                }
                catch (FormatException)
                {
                    AuthorizationHeaderBytes = null;
                }
            }

            if (UserName == null && QueryParams.TryGetValue("UserName", out var queryUser))
            {
                UserName = queryUser;
                Password = QueryParams.TryGetValue("Password", out var queryPassword) ? queryPassword : null;
            }

            if (RequestHeaders.TryGetValue("Session", out var session) && !string.IsNullOrEmpty(session))
            {
                SessionId = session;
            }
            else if (QueryParams.TryGetValue("Session", out var querySession) && !string.IsNullOrEmpty(querySession))
            {
                SessionId = querySession;
            }
            else if (RequestHeaders.TryGetValue("Cookie", out var cookies))
            {
                foreach (string cookie in cookies.Split(';'))
                {
                    string[] nameValue = cookie.Trim().Split(new[] { '=' }, 2);
                    if (nameValue.Length == 2 && nameValue[0] == "Session")
                    {
                        SessionId = WebUtility.UrlDecode(nameValue[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the body as the type asked for: JSON when the content type says so, the text itself
        /// for a string, else the data contract XML. An empty body gives the default.
        /// </summary>
        public T Deserialize<T>(string contentType = null, bool throwOnError = true)
        {
            contentType = contentType ?? ContentType;
            string body;
            using (var reader = new StreamReader(InputStream, Encoding.UTF8, false, 4096, true))
            {
                body = reader.ReadToEnd();
            }

            if (string.IsNullOrEmpty(body))
            {
                return default(T);
            }

            try
            {
                if (contentType != null && contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return JsonConvert.DeserializeObject<T>(body, SPHttpResponse.JsonSerializerSettings);
                }

                if (typeof(T) == typeof(string) && (contentType == null || !contentType.Contains("xml")))
                {
                    return (T)(object)body;
                }

                if (body.TrimStart().StartsWith("{") || body.TrimStart().StartsWith("["))
                {
                    return JsonConvert.DeserializeObject<T>(body, SPHttpResponse.JsonSerializerSettings);
                }

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                {
                    return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
                }
            }
            catch (Exception) when (!throwOnError)
            {
                return default(T);
            }
        }

        /// <summary>Reads the body as XML of the type (XmlSerializer).</summary>
        public T DeserializeFromXml<T>()
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(InputStream);
        }

        /// <summary>
        /// The XML-RPC method named by the body (methodName), read without using up the body, or null.
        /// </summary>
        public string GetOperationFromContent()
        {
            if (ContentLength <= 0)
            {
                return null;
            }

            var buffer = new MemoryStream();
            InputStream.CopyTo(buffer);
            buffer.Position = 0;
            InputStream = buffer;
            string body = Encoding.UTF8.GetString(buffer.ToArray());
            int start = body.IndexOf("<methodName>", StringComparison.Ordinal);
            int end = body.IndexOf("</methodName>", StringComparison.Ordinal);
            return start < 0 || end < start ? null : body.Substring(start + 12, end - start - 12).Trim();
        }

        /// <summary>
        /// A stream over the next <c>length</c> bytes of the connection; writes (a handler's own
        /// response) go through to the connection.
        /// </summary>
        private sealed class ContentLengthStream : Stream
        {
            private readonly Stream inner;
            private long remaining;

            public ContentLengthStream(Stream inner, long length)
            {
                this.inner = inner;
                Length = remaining = Math.Max(0, length);
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => inner.CanWrite;
            public override long Length { get; }
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (remaining <= 0)
                {
                    return 0;
                }

                int read = inner.Read(buffer, offset, (int)Math.Min(count, remaining));
                remaining -= read;
                return read;
            }

            public override void Flush()
            {
                inner.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        }
    }
}
