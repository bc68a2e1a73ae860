using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace Garmevan.StoragePlatform.Common.Web
{
    /// <summary>
    /// The response to an <see cref="SPHttpRequest"/>. Handlers set the status, headers and body
    /// (<see cref="OutputStream"/>, or <see cref="Serialize"/>), and the comms manager sends it when
    /// the handler returns; a handler that streams writes the headers itself through
    /// <see cref="WriteHeadersAndReturnContentStream"/>.
    /// </summary>
    public class SPHttpResponse
    {
        /// <summary>The JSON settings of every body that the servers write or read.</summary>
        public static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        private readonly Stream networkStream;
        private bool headersWritten;
        private bool compress;

        public SPHttpResponse(Stream networkStream, SPHttpRequest request = null)
        {
            this.networkStream = networkStream;
            Request = request;
            KeepAlive = request?.KeepAlive ?? false;
        }

        public SPHttpRequest Request { get; }

        public SPHttpStatusCode StatusCode { get; set; } = 200;
        public string StatusDescription { get; set; }
        public string ContentType { get; set; }

        /// <summary>
        /// The body length: -1 sends no length, <see cref="long.MaxValue"/> streams the body until the
        /// connection closes; otherwise the length of <see cref="OutputStream"/> is used when it has
        /// one.
        /// </summary>
        public long ContentLength { get; set; } = -1;

        public Stream OutputStream { get; set; }
        public bool KeepAlive { get; set; }

        /// <summary>Redirects the client (302 unless another 3xx status is set).</summary>
        public string RedirectLocation { get; set; }

        /// <summary>A Location header that goes with the status as set.</summary>
        public string Location { get; set; }

        /// <summary>Set when the handler has already written the headers and body itself.</summary>
        public bool ContentAlreadyWritten { get; set; }

        public Dictionary<string, string> ResponseHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Sends the body as an attachment of this file name.</summary>
        public string DownloadFileName { get; set; }

        public DateTime? LastModified { get; set; }

        /// <summary>A cookie to set, "name=value".</summary>
        public string Cookie { get; set; }

        public bool HeadersWritten => headersWritten;

        /// <summary>The connection's own stream, under any content encoding.</summary>
        public Stream DirectStream => networkStream;

        /// <summary>
        /// True when the response switches the connection to another protocol: the headers say
        /// "Connection: Upgrade" and the connection stays open past them.
        /// </summary>
        public bool Upgrade { get; set; }

        /// <summary>
        /// Writes the interim "100 Continue" response where the request expects one, so the client
        /// goes on to send its body.
        /// </summary>
        public void Write100ContinueIfExpected()
        {
            if (continueWritten || headersWritten || Request == null ||
                !Request.RequestHeaders.TryGetValue("Expect", out var expect) ||
                !expect.Trim().Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            continueWritten = true;
            byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            networkStream.Write(bytes, 0, bytes.Length);
            networkStream.Flush();
        }

        /// <summary>
        /// Writes the status line and headers to the stream now, with <see cref="ContentLength"/> as
        /// the length; the response is then sent.
        /// </summary>
        public void WriteHeaders(Stream stream)
        {
            ContentAlreadyWritten = true;
            WriteHeaders(stream, ContentLength);
            stream.Flush();
        }

        private bool continueWritten;

        /// <summary>True when the accepted type asks for neither JSON nor text.</summary>
        public bool WillSerializeAsXml(string accept)
        {
            return !IsJson(accept) && !IsText(accept);
        }

        /// <summary>
        /// Writes the value as the body in the accepted form: JSON, plain text, or data contract XML
        /// (the default, which the servers' own proxies read).
        /// </summary>
        public void Serialize(object value, string accept = null)
        {
            if (value == null)
            {
                OutputStream = null;
                return;
            }

            if (IsJson(accept))
            {
                SetContent(JsonConvert.SerializeObject(value, JsonSerializerSettings), "application/json; charset=utf-8");
            }
            else if (IsText(accept))
            {
                SetContent(Convert.ToString(value, CultureInfo.InvariantCulture), "text/plain; charset=utf-8");
            }
            else
            {
                value = AsDataContractCollection(value);
                var body = new MemoryStream();
                // An event goes as the BaseEventArgs its reader takes (StorageServerServiceProxy.GetEvent), naming its own type.
                new DataContractSerializer(value is Events.BaseEventArgs ? typeof(Events.BaseEventArgs) : value.GetType()).WriteObject(body, value);
                body.Position = 0;
                OutputStream = body;
                ContentType = "text/xml; charset=utf-8";
            }
        }

        /// <summary>
        /// A sequence whose type the data contract serializer cannot take as a collection (no Add method or no
        /// default constructor, such as an iterator) becomes the list of its items; other values stay as they are.
        /// </summary>
        private static object AsDataContractCollection(object value)
        {
            Type type = value.GetType();
            if (type.IsArray || value is string || Attribute.IsDefined(type, typeof(DataContractAttribute)))
            {
                return value;
            }

            Type sequence = Array.Find(type.GetInterfaces(), i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (sequence == null || (Array.Exists(type.GetMethods(), m => m.Name == "Add") && type.GetConstructor(Type.EmptyTypes) != null))
            {
                return value;
            }

            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(sequence.GetGenericArguments()[0]));
            foreach (object item in (System.Collections.IEnumerable)value)
            {
                list.Add(item);
            }

            return list;
        }

        /// <summary>Sets a text body of the given content type.</summary>
        public void SetContent(object content, string contentType)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Convert.ToString(content, CultureInfo.InvariantCulture) ?? string.Empty);
            OutputStream = new MemoryStream(bytes);
            ContentType = contentType;
        }

        /// <summary>Compresses the body with gzip when the client accepts it.</summary>
        public void CompressOutputIfSupported()
        {
            CompressOutputIfSupported(false);
        }

        /// <summary>
        /// Compresses the body with gzip when the client accepts it: the body set so far at once when
        /// <paramref name="compressNow"/> is set, else the body that is sent.
        /// </summary>
        public void CompressOutputIfSupported(bool compressNow)
        {
            if (Request != null && Request.RequestHeaders.TryGetValue("Accept-Encoding", out var encodings) &&
                encodings.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                compress = true;
                if (compressNow && OutputStream != null)
                {
                    OutputStream = Compress(OutputStream);
                    compress = false;
                }
            }
        }

        private Stream Compress(Stream body)
        {
            var compressed = new MemoryStream();
            using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, true))
            {
                body.CopyTo(gzip);
            }

            body.Dispose();
            compressed.Position = 0;
            ResponseHeaders["Content-Encoding"] = "gzip";
            return compressed;
        }

        /// <summary>
        /// Writes the status line and headers now and returns the stream that the body is written to.
        /// </summary>
        public Stream WriteHeadersAndReturnContentStream()
        {
            ContentAlreadyWritten = true;
            WriteHeaders(ContentLength);
            return networkStream;
        }

        /// <summary>
        /// Sends the response unless the handler wrote it already: status line, headers, then the body.
        /// </summary>
        public void Send(bool headRequest = false)
        {
            if (ContentAlreadyWritten || headersWritten)
            {
                networkStream.Flush();
                return;
            }

            Stream body = OutputStream;
            try
            {
                if (body != null && compress)
                {
                    body = Compress(body);
                }

                long length = 0;
                if (body != null)
                {
                    length = ContentLength >= 0 && ContentLength != long.MaxValue ? ContentLength
                        : body.CanSeek ? body.Length - body.Position : long.MaxValue;
                }

                WriteHeaders(length);
                if (body != null && !headRequest)
                {
                    body.CopyTo(networkStream);
                }

                networkStream.Flush();
            }
            finally
            {
                body?.Dispose();
            }
        }

        private void WriteHeaders(long length)
        {
            WriteHeaders(networkStream, length);
        }

        private void WriteHeaders(Stream target, long length)
        {
            if (headersWritten)
            {
                return;
            }

            headersWritten = true;
            int status = StatusCode;
            if (!string.IsNullOrEmpty(RedirectLocation) && (status < 300 || status >= 400))
            {
                status = 302;
                StatusCode = status;
            }

            if (!Upgrade && (length == long.MaxValue || length < 0))
            {
                // With no length the body ends when the connection closes.
                KeepAlive = false;
            }

            var header = new StringBuilder(256);
            header.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(StatusLine(StatusDescription ?? DefaultDescription(status))).Append("\r\n");
            header.Append("Date: ").Append(DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
            header.Append("Server: ").Append(ServerStatus.Instance.ServerName ?? "StoragePlatform").Append("\r\n");
            if (length >= 0 && length != long.MaxValue)
            {
                header.Append("Content-Length: ").Append(length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            }

            if (!string.IsNullOrEmpty(ContentType))
            {
                header.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            }

            if (!string.IsNullOrEmpty(RedirectLocation))
            {
                header.Append("Location: ").Append(RedirectLocation).Append("\r\n");
            }
            else if (!string.IsNullOrEmpty(Location))
            {
                header.Append("Location: ").Append(Location).Append("\r\n");
            }

            if (!string.IsNullOrEmpty(DownloadFileName))
            {
                header.Append("Content-Disposition: attachment; filename=\"").Append(DownloadFileName).Append("\"\r\n");
            }

            if (LastModified.HasValue)
            {
                header.Append("Last-Modified: ").Append(LastModified.Value.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
            }

            if (!string.IsNullOrEmpty(Cookie))
            {
                header.Append("Set-Cookie: ").Append(Cookie).Append("; Path=/; Secure; HttpOnly\r\n");
            }

            foreach (var pair in ResponseHeaders)
            {
                header.Append(pair.Key).Append(": ").Append(pair.Value).Append("\r\n");
            }

            header.Append("Connection: ").Append(Upgrade ? "Upgrade" : KeepAlive ? "Keep-Alive" : "close").Append("\r\n\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(header.ToString());
            target.Write(bytes, 0, bytes.Length);
        }

        /// <summary>A status text fits on the status line: line ends become spaces.</summary>
        private static string StatusLine(string description)
        {
            return description.Replace('\r', ' ').Replace('\n', ' ');
        }

        private static string DefaultDescription(int status)
        {
            string name = Enum.GetName(typeof(System.Net.HttpStatusCode), status);
            return name ?? "Status " + status.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsJson(string accept)
        {
            return accept != null && accept.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsText(string accept)
        {
            return accept != null && accept.IndexOf("text/plain", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
