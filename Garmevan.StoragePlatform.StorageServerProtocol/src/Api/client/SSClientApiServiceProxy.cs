/*
 * Client-side HTTP proxy for a storage server's backup API. It builds paths keyed by the backup
 * date. It streams layout, index and payload data up as request bodies, and reads back a transport
 * key or a file's content. Each call opens a request through the inherited InitiateRequest. Upload
 * bodies must be written to the request's NetworkStream before GetResponse is called.
 * GetExtraParams turns optional query parameters into a query string on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.api.client;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore;

using NLog;

using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.client
{
    public partial class SSClientApiServiceProxy : SSCommonClientApiServiceProxy, ISSClientApiService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Explicit interface implementation that simply forwards to the base class property of the
        /// same name.
        /// </summary>
        bool ISSClientApiService.CommsTestFlag { get => base.CommsTestFlag; set => base.CommsTestFlag = value; }

        public SSClientApiServiceProxy(string hostName, int port, string userName, string password, bool useSsl = true)
            : base(hostName, port, userName, password, useSsl)
        {
        }

        public SSClientApiServiceProxy(string hostName, int port, string session, bool useSsl = true)
            : base(hostName, port, session, useSsl)
        {
        }

        public string GetTransportKey(Guid accountGuid, DateTime backupDate, byte[] dataKey)
        {
            // The path identifies the backup only by its date, formatted with ToFileName.
            var requestUrl = $"backups/{backupDate.ToFileName()}/transportkey";

            using var request = this.InitiateRequest("GET", requestUrl);
            var response = request.GetResponse();
            // The response body is deserialized straight into the key string.
            return response.ResponseStream.Deserialize<string>();
        }

        public void SaveBackupLayoutFile(Guid accountGuid, DateTime backupDate, byte[] dataKey, Dictionary<string, string> queryParams, Stream layoutStream)
        {
            // Content-Length comes from the stream's Length, so the stream must support Length.
            // The bytes copied later must match that count.
            var headers = new Dictionary<string, string> {
                { "Content-Length", layoutStream.Length.ToInvariantString() },
                { "Accept", "application/json" }
            };

            var extraParams = this.GetExtraParams($"backups/{backupDate.ToFileName()}/layout", queryParams);

            using var request = this.InitiateRequest("PUT", extraParams, headers: headers);

            // Copying starts at the stream's current position, and the whole body is sent before
            // the response is requested.
            layoutStream.CopyTo(request.NetworkStream);
            var response = request.GetResponse();

            // Any status other than 200 throws, including other 2xx codes, and the message carries
            // the status and description.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Unable to save the layout file of backup {0} for Account {1}: Status {2} - {3}".FormatWith(backupDate, accountGuid, response.StatusCode, response.StatusDescription));
            }
        }

        public void SaveBackupIndexFile(Guid accountGuid, DateTime backupDate, string indexId, byte[] dataKey, Stream indexStream, Dictionary<string, string> queryParams)
        {
            var headers = new Dictionary<string, string> {
                { "Content-Length", indexStream.Length.ToInvariantString() }
            };

            // The index id becomes the last path segment under the backup date.
            var extraParams = this.GetExtraParams($"backups/{backupDate.ToFileName()}/{indexId}", queryParams);

            using var request = this.InitiateRequest("PUT", extraParams, headers: headers);

            indexStream.CopyTo(request.NetworkStream);
            var response = request.GetResponse();

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Unable to save the index file {0} of backup {1} for Account {2}: Status {3} - {4}".FormatWith(indexId, backupDate, accountGuid, response.StatusCode, response.StatusDescription));
            }
        }

        public void ProcessPayload(Guid accountGuid, DateTime backupDate, string indexId, Dictionary<string, string> queryParams, Stream payloadStream)
        {
            var headers = new Dictionary<string, string> {
                { "Content-Length", payloadStream.Length.ToInvariantString() }
            };

            // Payloads go to the files collection under the index, using PATCH rather than PUT.
            var extraParams = this.GetExtraParams($"backups/{backupDate.ToFileName()}/{indexId}/files", queryParams);

            using var request = this.InitiateRequest("PATCH", extraParams, headers: headers);
            payloadStream.CopyTo(request.NetworkStream);
            var response = request.GetResponse();

            // A 1024-byte buffer from BufferManager is used only to drain the response.
            var buffer = BufferManager.TakeBuffer(1024);
            int len;

            // Reads until ReadGreedy returns 0, logging each chunk's size. The response body is
            // drained before the status is checked.
            while ((len = response.ResponseStream.ReadGreedy(buffer)) > 0)
            {
                _logger.Debug("Read {0} bytes from response", len);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("Unable to save the payload {0} of backup {1} for Account {2}: Status {3} - {4}".FormatWith(indexId, backupDate, accountGuid, response.StatusCode, response.StatusDescription));
            }
        }

        public Stream GetFileByThumbprint(byte[] thumbprint, byte[] dataKey)
        {
            var headers = new Dictionary<string, string> {
                { "Accept-Encoding", "chunkedv3;chunked" }
            };

            var requestUrl = $"files/{thumbprint.ToHex()}";
            // The request is opened in streaming mode and is not disposed here, because the
            // returned stream reads from it. The Accept-Encoding value lists chunkedv3 before
            // chunked.
            var request = InitiateRequest("GET", requestUrl, null, headers, null, false, SPHttpRequestMode.Streaming);
            var result = request.GetResponse();

            // With a positive length the stream is wrapped in a SegmentStream limited to that many
            // bytes. Otherwise, for example when the length is zero or unknown, the raw response
            // stream is returned.
            if (result.ContentLength > 0)
            {
                return new SegmentStream(result.ResponseStream, result.ContentLength);
            }

            return result.ResponseStream;
        }

        private string GetExtraParams(string baseExtraParams, Dictionary<string, string> queryParams)
        {
            // A null or empty dictionary returns the path unchanged, with no '?' appended.
            if (queryParams == null || queryParams.Count == 0)
            {
                return baseExtraParams;
            }

            var sb = new StringBuilder(baseExtraParams);

            sb.Append('?');

            var i = 0;
            foreach (var p in queryParams)
            {
                // Keys and values are appended exactly as given. For example, "backups/d/layout"
                // with {a=1, b=2} becomes "backups/d/layout?a=1&b=2".
                sb.Append(p.Key);
                sb.Append('=');
                sb.Append(p.Value);

                i++;

                // Comparing the running count with Count places '&' only between pairs, so the
                // string never ends with a trailing separator.
                if (i < queryParams.Count)
                {
                    sb.Append('&');
                }
            }

            return sb.ToString();
        }
    }
}
