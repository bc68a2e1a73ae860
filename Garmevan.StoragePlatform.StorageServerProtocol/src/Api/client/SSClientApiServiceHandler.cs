/*
 * Parses the path levels of a client call, takes the account from the caller's user name and its
 * data key from the cache, and dispatches on the first level and the HTTP method to the client
 * service. Each branch serializes a value, sets a status, or hands a stream to the response as its
 * output. Routes that match nothing end in NotFound, which sets 404 and returns false, while bad
 * input is thrown as an HttpException carrying its status. A data chunk request first finds or
 * starts the restore agent of its session and waits until that agent is ready.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.client
{
    /// <summary>
    /// Serves /api/client, the routes the client proxies call:
    /// POST sessions?type=&amp;ttl=, DELETE sessions/{id},
    /// GET backups/{date}/transportkey, PUT backups/{date}/layout, PUT backups/{date}/{indexId},
    /// PATCH backups/{date}/{indexId}/files, GET files/{thumbprint} and
    /// GET datachunk/{thumbprint}?start=&amp;stop= (data of a restore session).
    /// </summary>
    public class SSClientApiServiceHandler : IRestHandler
    {
        private readonly ISSClientApiService clientService;

        public SSClientApiServiceHandler(ISSClientApiService ssClientApiService)
        {
            clientService = ssClientApiService;
        }

        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // The response starts with no content type and no output stream, and each branch sets
            // its own.
            httpResponse.ContentType = null;
            httpResponse.OutputStream = null;

            string[] levels = httpRequest.RequestLevels;
            // The comms manager hands data chunk and file requests straight to this handler, with
            // levels that still start at /api/client.
            if (levels.Length >= 2 && levels[0].Equals("api", StringComparison.OrdinalIgnoreCase) && levels[1].Equals("client", StringComparison.OrdinalIgnoreCase))
                levels = levels.Skip(2).DefaultIfEmpty(string.Empty).ToArray();
            // For a backup client this is the account GUID as text, and ParseAccount rejects any
            // other value with 403 in the backup routes.
            string accountGuid = callContext.UserName;
            // The key may be missing, and dataKey then stays null; only the transport key and
            // files routes refuse with 401. The ?? keeps a null user name out of the lookup.
            SSGlobals.DataKeyCache.TryGetValue(accountGuid ?? string.Empty, out byte[] dataKey);

            // After the prefix is stripped, a bare /api/client leaves one empty level, which
            // matches no case and ends in NotFound.
            switch (levels[0])
            {
                case "sessions":
                    switch (httpRequest.HttpMethod)
                    {
                        case "POST":
                            {
                                // Without a type parameter the session is Fixed, and a type that
                                // is neither a name nor a number of HttpSessionType is 400.
                                // Enum.TryParse ignores case, so type=instantdata parses.
                                HttpSessionType sessionType = HttpSessionType.Fixed;
                                if (httpRequest.QueryParams.TryGetValue("type", out string type) && !Enum.TryParse(type, true, out sessionType))
                                    throw new HttpException((int)HttpStatusCode.BadRequest, "Supply a valid session type");
                                // ttl is read as minutes with a default of 60, so ttl=15 gives a
                                // 15-minute session.
                                TimeSpan ttl = TimeSpan.FromMinutes(httpRequest.QueryParams.GetValueOrDefault("ttl", 60));

                                httpResponse.Serialize(clientService.CreateSession(callContext, ttl, sessionType), httpRequest.Accept);
                                // The reply is 201 Created with the session DTO as its body.
                                httpResponse.StatusCode = (int)HttpStatusCode.Created;
                                return true;
                            }
                        case "DELETE":
                            if (levels.Length < 2)
                                return NotFound(httpRequest, httpResponse);
                            // The body is the bool from CloseSession, which is false when the id
                            // names no session.
                            httpResponse.Serialize(clientService.CloseSession(levels[1]), httpRequest.Accept);
                            // When the caller closes the session it is calling in, the context
                            // drops that session, so nothing later in this call sees it.
                            if (callContext.Session != null && callContext.Session.Id.ToString() == levels[1])
                                callContext.Session = null;
                            return true;
                    }
                    return NotFound(httpRequest, httpResponse);

                case "backups":
                    {
                        // Every backups route has at least /backups/{date}/{x}, so fewer levels
                        // are 404.
                        if (levels.Length < 3)
                            return NotFound(httpRequest, httpResponse);
                        // The account is checked before the date, so a caller whose user name is
                        // not a GUID gets 403 even with a bad date.
                        Guid account = ParseAccount(accountGuid);
                        DateTime backupDate = levels[1].ToDateTime();
                        // A date read as DateTime.MinValue counts as invalid and is answered 400.
                        if (backupDate == DateTime.MinValue)
                            throw new HttpException((int)HttpStatusCode.BadRequest, "Invalid backup date: " + levels[1]);

                        if (levels.Length == 3 && levels[2] == "transportkey" && httpRequest.HttpMethod == "GET")
                        {
                            // The transport key is derived from the data key, so it cannot be
                            // answered without one.
                            if (dataKey == null)
                                throw new HttpException((int)HttpStatusCode.Unauthorized, "The data key of the account is not available");
                            httpResponse.Serialize(clientService.GetTransportKey(account, backupDate, dataKey), httpRequest.Accept);
                            return true;
                        }

                        if (levels.Length == 3 && levels[2] == "layout" && httpRequest.HttpMethod == "PUT")
                        {
                            // The body is bounded to Content-Length and is disposed once the
                            // service returns.
                            using (Stream body = GetRequestBody(httpRequest))
                            {
                                clientService.SaveBackupLayoutFile(account, backupDate, dataKey, httpRequest.QueryParams, body);
                            }
                            httpResponse.StatusCode = (int)HttpStatusCode.OK;
                            return true;
                        }

                        // Any other third level on a PUT is taken as an index id. This test must
                        // come after the layout test, or PUT …/layout would reach
                        // SaveBackupIndexFile and fail its GUID check with 400.
                        if (levels.Length == 3 && httpRequest.HttpMethod == "PUT")
                        {
                            using (Stream body = GetRequestBody(httpRequest))
                            {
                                clientService.SaveBackupIndexFile(account, backupDate, levels[2], dataKey, body, httpRequest.QueryParams);
                            }
                            httpResponse.StatusCode = (int)HttpStatusCode.OK;
                            return true;
                        }

                        // Unlike the PUT routes, the payload gets the raw input stream rather than
                        // the Content-Length-bounded body, and no status is set here.
                        if (levels.Length == 4 && levels[3] == "files" && httpRequest.HttpMethod == "PATCH")
                        {
                            // The backup task answers the client on the response itself.
                            clientService.ProcessPayload(account, backupDate, levels[2], httpRequest.QueryParams, httpRequest.InputStream);
                            return true;
                        }
                        return NotFound(httpRequest, httpResponse);
                    }

                case "files":
                    if (levels.Length < 2 || httpRequest.HttpMethod != "GET")
                        return NotFound(httpRequest, httpResponse);
                    if (dataKey == null)
                        throw new HttpException((int)HttpStatusCode.Unauthorized, "The data key of the account is not available");
                    {
                        // The thumbprint is hex text in the path. The stream keeps the account's
                        // data index open until it is closed, so it is not disposed here but
                        // handed to the response.
                        Stream file = clientService.GetFileByThumbprint(levels[1].HexToBytes(), dataKey);
                        httpResponse.ContentType = "application/octet-stream";
                        // -1 marks the length as unknown for a stream that cannot seek.
                        httpResponse.ContentLength = file.CanSeek ? file.Length : -1;
                        httpResponse.OutputStream = file;
                    }
                    return true;

                case "datachunk":
                    {
                        if (levels.Length < 2 || httpRequest.HttpMethod != "GET")
                            return NotFound(httpRequest, httpResponse);
                        // Finds or starts the restore agent of the caller's session, and throws
                        // 403 when the call has no session.
                        var agent = ((SSClientApiService)clientService).GetRestoreAgent(callContext, httpRequest.QueryParams);
                        var thumbprint = new Thumbprint(levels[1].HexToBytes());
                        long start = httpRequest.QueryParams.GetValueOrDefault("start", 0L);
                        // Without start or stop, the whole chunk is asked for: start 0 and stop at
                        // the size the thumbprint carries, e.g. 0 to 4096 for a 4096-byte chunk.
                        long stop = httpRequest.QueryParams.GetValueOrDefault("stop", thumbprint.Size);

                        // Polls every 100 ms for at most 600 tries, about 60 seconds, and then
                        // answers 503.
                        for (int wait = 0; !agent.ReadyForDataRequests; wait++)
                        {
                            if (wait >= 600)
                                throw new HttpException((int)HttpStatusCode.ServiceUnavailable, "The restore service is not ready");
                            System.Threading.Thread.Sleep(100);
                        }

                        Stream chunk = agent.GetDataChunk(thumbprint, start, stop, out CompressionFormat compression);
                        // A compressed chunk is sent as it is, with its format name in
                        // Content-Encoding. An uncompressed one gets no such header.
                        if (compression != CompressionFormat.None)
                            httpResponse.ResponseHeaders["Content-Encoding"] = compression.ToString();
                        httpResponse.ContentType = "application/octet-stream";
                        httpResponse.ContentLength = chunk.CanSeek ? chunk.Length : -1;
                        httpResponse.OutputStream = chunk;
                        agent.TouchAsNeeded();
                        return true;
                    }
            }

            // Reached by a first level that no case names.
            return NotFound(httpRequest, httpResponse);
        }

        /// <summary>
        /// Only a user name that parses as a GUID passes. Any other value, null included, is
        /// answered 403.
        /// </summary>
        private static Guid ParseAccount(string accountGuid)
        {
            if (!Guid.TryParse(accountGuid, out Guid account))
                throw new HttpException((int)HttpStatusCode.Forbidden, "This service requires backup client authentication");
            return account;
        }

        /// <summary>
        /// The request body, read up to its Content-Length.
        /// </summary>
        private static Stream GetRequestBody(SPHttpRequest httpRequest)
        {
            // A negative ContentLength is clamped to 0, which gives a segment of length 0. For
            // example, -1 for an unknown length becomes 0.
            return new SegmentStream(httpRequest.InputStream, Math.Max(httpRequest.ContentLength, 0L), true);
        }

        private static bool NotFound(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            httpResponse.StatusCode = (int)HttpStatusCode.NotFound;
            httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
            return false;
        }
    }
}
