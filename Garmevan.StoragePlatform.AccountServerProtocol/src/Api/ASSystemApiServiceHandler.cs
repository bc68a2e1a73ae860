/*
 * Routes HTTP requests for the account server's system API to the service methods of
 * ASSystemApiService. The first path segment picks the operation: a first switch serves the info
 * and search CSR routes and hands everything else to the platform base handler, and a second
 * switch serves the account-server routes when the base handler declines. Most routes serialize
 * the service result in the format named by the caller's Accept header. Where a route supports
 * several actions, the HTTP method chooses between listing, adding, updating and deleting. Several
 * routes read their arguments from query parameters and answer 400 without calling the service
 * when a required one is missing or cannot be parsed.
 */
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient.Update;
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Common.Api.System;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Common.Extensions;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using System.IO;
using Garmevan.StoragePlatform.AccountServer.DataTransferObjects;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api
{
    /// <summary>
    /// Only HandleRequest is overridden here, so all other handler behaviour comes from the
    /// platform system handler.
    /// </summary>
    public class ASSystemApiServiceHandler : SPSystemApiServiceHandler
    {
        /// <summary>
        /// The same service instance also goes to the base handler for the shared routes; this
        /// field keeps it typed as the account-server interface so the routes below can reach its
        /// extra methods.
        /// </summary>
        private readonly IASSystemApiService _asSystemApiService;

        public ASSystemApiServiceHandler(IASSystemApiService asSystemApiService) : base(asSystemApiService)
        {
            _asSystemApiService = asSystemApiService;
        }

        /// <summary>
        /// Common routes are tried first, then the base handler, then the account-server routes
        /// below. An unknown route returns false with a 404.
        /// </summary>
        public override bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Only the first path level picks the route; some routes read deeper levels
            // themselves.
            var routeValue = httpRequest.RequestLevels.First();
            // A string switch compares case-sensitively, so a segment matches only when
            // RequestLevels returns it in the exact case of a label.
            switch (routeValue)
            {
                // common handlers
                case "info":
                    // Unlike the other routes, info is always written as JSON, whatever the Accept
                    // header says.
                    httpResponse.Serialize(_asSystemApiService.GetInfo(), "application/json");
                    return true;
                case "search.csr":
                {
                    // GET and PUT both use this one fixed file in the settings folder, so a PUT
                    // replaces the file that later GETs download.
                    var filePath = Path.Combine(Globals.SettingsFolder, "search.csr");

                    // GET downloads the stored CSR, or returns 404 when there is none. PUT stores
                    // it. Other methods answer with no body.
                    if (httpRequest.HttpMethod == "GET")
                        if (Renvinex.Utilities.Storage.FileSystem.FileExists(filePath))
                        {
                            // FileShare.ReadWrite lets the file be opened even while another
                            // handle has it open for writing, for example during a concurrent PUT.
                            httpResponse.OutputStream = Renvinex.Utilities.Storage.ReadFile(filePath, FileShare.ReadWrite);
                            httpResponse.DownloadFileName = "search.csr";
                            httpResponse.ContentType = "application/octet-stream";
                        }
                        else
                            httpResponse.StatusCode = 404;
                    else if (httpRequest.HttpMethod == "PUT")
                    {
                        var csr = httpRequest.Deserialize<string>();
                        // An empty body writes nothing, yet the response is still 201.
                        if (!csr.IsNullOrEmpty()) Serialization.SaveToFile(csr, filePath);
                        httpResponse.StatusCode = 201;
                    }

                    // Every method returns true here, so a search.csr request never reaches the
                    // base handler or the 404 at the end.
                    return true;
                }
                default:
                {
                    // When the base handler claims the route, it has already written the response.
                    // A false result only means the route may be specific to the account server.
                    if (base.HandleRequest(callContext, httpRequest, httpResponse))
                        return true;
                    break;
                }
            }

            // Service specific
            switch (routeValue)
            {
                case "testconnectionpool":
                    httpResponse.Serialize(_asSystemApiService.TestConnectionPool(), httpRequest.Accept);
                    break;

                case "serverinfo":
                    // GetServerInfo receives the global call context. When that context has a
                    // local address, the account server's own entry shows the address the caller
                    // reached.
                    httpResponse.Serialize(_asSystemApiService.GetServerInfo(Globals.CallContext), httpRequest.Accept);
                    break;

                case "licence":
                    httpResponse.Serialize(_asSystemApiService.GetLicenceInfo(), httpRequest.Accept);
                    break;
                case "stats":
                    httpResponse.Serialize(_asSystemApiService.GetStats(), httpRequest.Accept);
                    break;
                case "clearcache":
                    // With no cache parameter the name is empty, which falls to ClearCache's
                    // default branch and clears both the general cache and the server cache.
                    var cache = httpRequest.QueryParams.GetValueOrDefault("cache", string.Empty);
                    _asSystemApiService.ClearCache(cache);
                    break;

                case "storageservers":
                {
                    // A plain-text Accept header gets line-separated server names; any other type
                    // gets the serialized list.
                    if (httpRequest.Accept.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase))
                        httpResponse.Serialize(_asSystemApiService.GetStorageServersBare(), httpRequest.Accept);
                    else
                        httpResponse.Serialize(_asSystemApiService.GetStorageServers(), httpRequest.Accept);
                    break;
                }
                case "update":
                    // Only update/check is supported; a bare update gets 400.
                    if (httpRequest.RequestLevels.Length > 1 && httpRequest.RequestLevels[1] == "check")
                        httpResponse.Serialize(_asSystemApiService.CheckForUpdates(), httpRequest.Accept);
                    else
                        httpResponse.StatusCode = 400;
                    break;
                case "updatereports":
                    // The response has no body, so success shows only as the default status.
                    _asSystemApiService.UpdateReports();
                    break;
                case "serversettings":
                    // The method picks the action: POST adds, PUT updates, DELETE removes, and any
                    // other method lists the settings.
                    if (httpRequest.HttpMethod == "POST")
                    {
                        _asSystemApiService.AddServerSetting(httpRequest.Deserialize<dtoServerSetting>());
                        httpResponse.StatusCode = 201;
                    }
                    else if (httpRequest.HttpMethod == "PUT")
                    {
                        // The service skips ids that are not stored, so 204 comes back even when
                        // nothing was saved.
                        _asSystemApiService.UpdateServerSettings(httpRequest.Deserialize<dtoServerSetting>());
                        httpResponse.StatusCode = 204;
                    }
                    else if (httpRequest.HttpMethod == "DELETE")
                    {
                        // DELETE reads the setting's id from the request body.
                        _asSystemApiService.DeleteServerSettings(httpRequest.Deserialize<dtoServerSetting>());
                        httpResponse.StatusCode = 204;
                    }
                    else
                    {
                        // GetServerSettings returns a lazy projection, so the database load
                        // happens while the response is being serialized.
                        httpResponse.Serialize(_asSystemApiService.GetServerSettings(), httpRequest.Accept);
                    }
                    break;
                case "syncserversettings":
                    _asSystemApiService.SyncSettingsToServers();
                    break;
                case "session":
                    if (httpRequest.HttpMethod == "POST")
                    {
                        // Search sessions can only be requested outside an existing session.
                        if (!httpRequest.SessionId.IsNullOrEmpty())
                            throw new ApplicationException("This call may not be done in the context of a session");
                        if (httpRequest.QueryParams.TryGetValue("type", out var typeQP))
                        {
                            // Lowering the value lets "Search" or "SEARCH" match the search case.
                            switch (typeQP.ToLower())
                            {
                                case "search":
                                    if (httpRequest.QueryParams.TryGetValue("account", out var accountQp))
                                    {
                                        // Search sessions are created with a one-hour lifetime.
                                        var searchSession = _asSystemApiService.GetSearchSessionOnSS(accountQp, new TimeSpan(1, 0, 0));
                                        // The serialized session carries the token encrypted for
                                        // the search certificate and an absolute https location on
                                        // the storage server or mirror that issued it.
                                        httpResponse.Serialize(searchSession, httpRequest.Accept);
                                        httpResponse.StatusCode = 201;
                                    }
                                    else
                                    {
                                        httpResponse.StatusDescription = "The Account parameter was not passed";
                                        httpResponse.StatusCode = 400;
                                    }
                                    // Unknown session types, and methods other than POST, fall
                                    // through with no body and the default status.
                                    break;
                            }
                        }
                        else
                        {
                            httpResponse.StatusDescription = "The session type parameter was not passed";
                            httpResponse.StatusCode = 400;
                        }
                    }
                    break;

                case "updateserver":
                    // All three parameters are required; if any is missing the service is not
                    // called. On success the string that UpdateServer returns is discarded, so the
                    // response has no body.
                    if (httpRequest.QueryParams.ContainsKey("action") && httpRequest.QueryParams.ContainsKey("version")
                        && httpRequest.QueryParams.ContainsKey("list"))
                    {
                        // list may be an id, an ip:port or a Guid. pool is optional.
                        _asSystemApiService.UpdateServer(httpRequest.QueryParams["action"], httpRequest.QueryParams["version"], httpRequest.QueryParams["list"], httpRequest.QueryParams.GetValueOrDefault("pool"));
                    }
                    else
                    {
                        httpResponse.StatusCode = 400;
                    }
                    break;
                case "clientupdates":
                    httpResponse.Serialize(_asSystemApiService.GetClientUpdates(), httpRequest.Accept);
                    break;
                case "clientmaxversion": {
                    // If the group is absent or empty, both the update and the read apply to the
                    // platform-wide limit.
                    var backupGroupStr = httpRequest.QueryParams.GetValueOrDefault("backupgroup");
                    // With a version parameter the limit is set first. An empty value sets a null
                    // version. The current limit is returned in every case.
                    if (httpRequest.QueryParams.TryGetValue("version", out var versionStr)) {
                        Version version = null;
                        // For example, version=2.5.1 parses and is applied, version= leaves
                        // version null, and version=abc gives 400 without setting or reading
                        // anything.
                        if (!versionStr.IsNullOrEmpty() && !Version.TryParse(versionStr, out version)) {
                            httpResponse.StatusCode = 400;
                            httpResponse.StatusDescription = "Version number could not be parsed";
                            // This break only leaves the switch, so the method still returns true
                            // with the 400 already set.
                            break;
                        }
                        _asSystemApiService.UpdateClientMaxVersion(version, backupGroupStr);
                    }
                    // The read runs after any update, so the response shows the limit as it stands
                    // after this request.
                    httpResponse.Serialize(_asSystemApiService.GetClientMaxVersion(backupGroupStr), httpRequest.Accept);
                    break;
                }
                default:
                    httpResponse.StatusCode = 404;
                    httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                    // Returning false tells the caller that this handler does not know the route.
                    return false;
            }
            // True means the route was recognised, not that it succeeded; routes that set 400
            // above also end here.
            return true;
        }
    }
}
