/*
 * Serves the client-facing REST API of the account server for authenticated backup agents over a
 * secure connection. HandleRequest first checks the channel, the client protocol version and the
 * agent flag, then dispatches on the first path level and the HTTP method, handing most work to
 * the injected client service and writing results onto the response. Session requests either
 * create sessions locally or open them on the storage server named in the call context. Any
 * unmatched first level, and a failed transport-key lookup, are answered with a redirect to that
 * storage server carrying a new fixed session. A false return marks a route this handler does not
 * serve.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;

using NLog;

using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;

using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Excpetions;
using Garmevan.StoragePlatform.AccountServer.Interfaces;

using Garmevan.StoragePlatform.AccountServerProtocol.Api.Data;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.System;
using Garmevan.StoragePlatform.Common.api.system;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using static Renvinex.Utilities.Reflection;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Client
{
    /// <summary>
    /// <para>Provides an API service for a Account based on the simple HTTP(S) protocol.</para>
    /// </summary>
    public class ASClientApiServiceHandler : IRestHandler
    {
        #region Logging

        /// <summary>
        /// One logger shared by all instances; it records missing agent info, rejected session
        /// requests, analytics responses and remote failures before they are rethrown.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        /// <summary>
        /// Every dependency is optional and stored as given, with no null checks. Each one is
        /// touched only by the routes that use it, so a handler built without, say, the plugin
        /// manager still serves every route except backup analysis uploads that carry licences.
        /// </summary>
        public ASClientApiServiceHandler(
            IASClientApiService asClientApiService = null, 
            ISPSessionManager sessionManager = null,
            IASDataKeyManager asDataKeyManager = null,
            IPluginManager pluginManager = null,
            IInstrumentationHelper instrumentationHelper = null,
            ASDataApiServiceHandler dataApiServiceHandler = null)
        {
            // The client service backs nearly every route: account changes, analyses, sessions,
            // scans, updates and the storage-server calls.
            ClientService = asClientApiService;
            // The data API handler is kept only for the data/erasures route, which hands the whole
            // request over to it after rewriting the path.
            ErasureService = dataApiServiceHandler;
            SessionManager = sessionManager;
            ASDataKeyManager = asDataKeyManager;
            PluginManager = pluginManager;
            InstrumentationHelper = instrumentationHelper;
        }

        /// <summary>
        /// Read-only after construction, so one handler instance can be reused across requests
        /// without its collaborators changing.
        /// </summary>
        private IASClientApiService ClientService { get; }   
        
        private ASDataApiServiceHandler ErasureService { get; }

        /// <summary>
        /// Used only to list the caller's sessions on a GET to the sessions route.
        /// </summary>
        private ISPSessionManager SessionManager { get; }

        /// <summary>
        /// Used only to look up the account's data key when a backup transport key is requested.
        /// </summary>
        private IASDataKeyManager ASDataKeyManager { get; }

        private IPluginManager PluginManager { get; }

        private IInstrumentationHelper InstrumentationHelper { get; }

        /// <summary>
        /// Validates the call, then routes on RequestLevels[0] and the HTTP method. Returns true
        /// when the request was handled, even if the response is empty or carries an error status,
        /// and false for unknown sub-routes. Exceptions (HttpException, security and argument
        /// errors) are left to the caller to turn into responses.
        /// </summary>
        public bool HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Clears content type, keep-alive and output stream up front, so a route that writes
            // nothing leaves an empty response instead of stale values.
            httpResponse.ContentType = null;
            httpResponse.KeepAlive = false;
            httpResponse.OutputStream = null;
            // The channel check comes before anything else, so a plain-HTTP request is refused
            // before any header or account is looked at.
            if (!callContext.SecureConnection)
            {
                throw new Microsoft.IdentityModel.Tokens.SecurityTokenException("This service require a secure channel");
            }

            // A missing or empty agent info string is only logged. Processing goes on, and the
            // later checks treat the absent protocol version as unknown.
            if (httpRequest.UserAgentInfo == null || httpRequest.UserAgentInfo.InfoString.IsNullOrEmpty())
            {
                _logger.Warn("The proper request info properties was not provided in the UserAgent HTTP header field");
            }
            
            // #37350 - We only support up to the maximum Gen 3 protocol version to build support for Gen 4 on Gen 3 servers.
            int? clientProtocol = httpRequest.UserAgentInfo?.ProtocolVer;
            // A lifted comparison with a null client protocol is false, so requests without agent
            // info pass this check. Only a stated version above the limit gets a 400.
            if (clientProtocol > Globals.MaxGen3ProtocolVersion)
            {
                throw new HttpException(400, Properties.Resources.Only_protocol_versions_up_to_x_are_supported_not_y.FormatWith(Globals.MaxGen3ProtocolVersion, clientProtocol.Value), 38);
            }
            
            // Only calls authenticated as a backup agent may use this API. Other authenticated
            // callers get 403 here, after the protocol check.
            if (!callContext.Agent)
            {
                throw new HttpException(403, "This service requires backup client authentication");
            }

            // The first path segment picks the route, for example "sessions" in a request for
            // sessions/{id}. Deeper segments are read from RequestLevels inside each case.
            string request = httpRequest.RequestLevels[0];
            // The rolling session TTL setting is in minutes. It is the default lifetime for
            // sessions opened on the storage server, including the redirect session in the default
            // route.
            TimeSpan ttl = TimeSpan.FromMinutes(ASGlobals.Settings.RollingSessionTtl);
            // Fixed is the starting session type, so a session POST without a type, or with an
            // unrecognised one, ends up creating a fixed session.
            HttpSessionType sessionType = HttpSessionType.Fixed;
            Dictionary<string, string> queryParams = httpRequest.QueryParams;

            string account = callContext.UserName;
            // The call context carries the storage server address as a string, normally
            // "host:port". If it is missing or not a string, every route fails here with an
            // ArgumentException, even routes that never contact that server.
            string server = callContext.Context as string;
            if (String.IsNullOrWhiteSpace(server)) throw new ArgumentException("Invalid server address");

            try
            {
                switch (request)
                {
                    #region account

                    // Account routes: PUT changes the password, the key or general settings;
                    // DELETE removes the account; GET returns sub-resources or the account info.
                    case "account":
                    {
                        switch (httpRequest.HttpMethod)
                        {
                            case "PUT":
                                // PUT with a sub-level changes one credential. A bare PUT passes
                                // all query parameters on as an account update.
                                if (httpRequest.RequestLevels.Length > 1)
                                {
                                    switch (httpRequest.RequestLevels[1])
                                    {
                                        case "password":
                                            // Both passwords come from the query string. Each
                                            // missing one is rejected with 400 before the service
                                            // is called, so a partial change is never attempted.
                                            if (!queryParams.ContainsKey("oldpassword"))
                                            {
                                                throw new HttpException(400, "Parameter OldPassword is required", 38);
                                            }
                                            if (!queryParams.ContainsKey("newpassword"))
                                            {
                                                throw new HttpException(400, "Parameter NewPassword is required", 38);
                                            }
                                            ClientService.ChangePassword(account, queryParams["oldpassword"], queryParams["newpassword"]);
                                            break;
                                        case "key":
                                            if (!queryParams.ContainsKey("key"))
                                            {
                                                throw new HttpException(400, "Parameter Key is required", 38);
                                            }
                                            // The new key comes from the query, while the current
                                            // password is taken from the request credentials, not
                                            // from a parameter.
                                            ClientService.ChangeKey(account, httpRequest.Password, queryParams["key"]);
                                            httpResponse.KeepAlive = false; // Drops active connection. Security. Important.
                                            break;
                                        default:
                                            // An unknown PUT sub-level is reported as not handled,
                                            // so the caller can answer it or try another handler.
                                            return false;
                                    }
                                }
                                else
                                {
                                    // The update's boolean result becomes this handler's result
                                    // directly, bypassing the common return at the end.
                                    return ClientService.UpdateAccount(account, queryParams);
                                }
                                break;

                            case "DELETE":
                                // Self-deletion is off unless the setting allows it; when it is
                                // off, no service call is made and the caller gets 403.
                                if (!ASGlobals.Settings.AllowAccountSelfDelete)
                                {
                                    throw new HttpException(403, "Account users cannot delete their own accounts. Only admin users can delete accounts", 43);
                                }

                                try
                                {
                                    ClientService.Delete(account);
                                }
                                catch (DeleteAccountForbiddenException e)
                                {
                                    // we need to return Bad request because result code 43 is for "Oauth2 authentication is in progress but Account is not locked"
                                    throw new HttpException(400, e.Message, 38);
                                }
                                break;
                            case "GET":
                                // GET with a sub-level returns one resource. A bare GET returns
                                // the full account info.
                                if (httpRequest.RequestLevels.Length > 1)
                                {
                                    switch (httpRequest.RequestLevels[1])
                                    {
                                        case "profile":
                                        {
                                            var response = ClientService.GetProfileInfo(account);
                                            // JSON clients get the parsed profile, serialized in
                                            // their Accept format. Other clients get the raw
                                            // profile as XML, but only when it is non-empty;
                                            // otherwise nothing is written.
                                            if (httpRequest.Accept.StartsWith("application/json"))
                                            {
                                                httpResponse.Serialize(ClientService.ParseClientProfile(response), httpRequest.Accept);
                                            }
                                            else if (!response.IsNullOrEmpty())
                                            {
                                                httpResponse.SetContent(response, "text/xml");
                                            }
                                            break;
                                        }
                                        case "message":
                                            httpResponse.SetContent(ClientService.GetGroupMessage(account), "text/html");
                                            break;
                                        case "banner":
                                            // The banner is not served here. The client is
                                            // redirected to the page address the service returns.
                                            httpResponse.RedirectLocation = ClientService.GetBannerPage(account);
                                            break;
                                        case "updates":
                                        {
                                            // With no Host header the host stays empty, so the
                                            // update URIs come out as relative paths.
                                            var host = String.Empty;
                                            if (!httpRequest.Host.IsNullOrEmpty())
                                            {
                                                host = "https://" + httpRequest.Host;
                                            }
                                            var updates = ClientService.GetUpdates(callContext, account);
                                            foreach (ClientUpdate update in updates)
                                            {
                                                update.Uri = host + "/clientupdates" +
                                                             Uri.EscapeUriString(update.FilePath.Substring(ASGlobals.Settings.UpdateSearchPath.TrimEnd('\\').Length).Replace('\\', '/'));
                                            }
                                            httpResponse.Serialize(new SPHttpClientUpdateResponse(updates), httpRequest.Accept);
                                            break;
                                        }
                                        case "password":
                                            if (!queryParams.ContainsKey("password"))
                                            {
                                                throw new HttpException(400, "Parameter Password is required", 38);
                                            }
                                            // A password check only: success answers 204 with no
                                            // body, and a wrong password answers 400 rather than
                                            // 401.
                                            if (!ClientService.VerifyPassword(account, queryParams["password"]))
                                            {
                                                throw new HttpException(400, "Invalid Password", 5);
                                            }
                                            httpResponse.StatusCode = 204;
                                            break;

                                        case "featureusage":
                                            var featureUsage = ClientService.GetFeatureUsage(account);
                                            httpResponse.Serialize(featureUsage, httpRequest.Accept);
                                            break;

                                        case "servers":
                                            var serverResponses = ClientService.GetServerInfo(account, true);
                                            httpResponse.Serialize(serverResponses, httpRequest.Accept);
                                            break;
                                        default:
                                            return false;
                                    }
                                }
                                else
                                {
                                    // Settings are pushed to the storage server before the account
                                    // info is read. The info is always serialized as JSON,
                                    // whatever the Accept header asks for.
                                    ClientService.UpdateAccountSettingsOnSS(callContext.UserName);
                                    httpResponse.Serialize(ClientService.GetAccountInfo(callContext, account, httpRequest.UserAgentInfo), "application/json");
                                }
                                break;
                            default:
                                return false;
                        }
                        break;
                    }

                    #endregion
                    #region backups

                    case "backups":
                    {
                        // Analysis is addressed as backups/analysis or backups/{date}/analysis.
                        // Any other backups path is either a transport-key request or a redirect
                        // through the default route.
                        if (httpRequest.RequestLevels[httpRequest.RequestLevels.Length - 1].Equals("analysis"))
                        {
                            // PUT stores an analysis. Any other method reads one, for the date in
                            // the path if there is one.
                            if (httpRequest.HttpMethod.SameText("PUT"))
                            {
                                // An empty or missing body still yields an analysis object, so the
                                // rest of the analysis can come from query parameters alone.
                                var backup = httpRequest.Deserialize<BackupAnalysisGen3>() ?? new BackupAnalysisGen3();

                                if (httpRequest.RequestLevels.Length > 2)
                                {
                                    // A date in the path wins over the body's date. Without one,
                                    // an unset body date (DateTime.MinValue) becomes the current
                                    // UTC time, and a date set in the body is kept.
                                    backup.BackupDate = httpRequest.RequestLevels[1].ToDateTime();
                                }
                                else if (backup.BackupDate == DateTime.MinValue)
                                {
                                    backup.BackupDate = DateTime.UtcNow;
                                }

                                // Query parameters are copied onto the analysis after the date has
                                // been settled.
                                backup.SetPublicProperties(httpRequest.QueryParams);
                                List<ClientPlugin> licences = httpRequest.UserAgentInfo.Licences;
                                // The property pattern handles a null licence list and an empty
                                // one alike. Features are set only when at least one licence is
                                // present.
                                if (licences is {Count: > 0})
                                {
                                    var pluginManager = PluginManager;
                                    // Keeps only licences the plugin manager counts as features,
                                    // storing their plugin numbers. The query is deferred and runs
                                    // when the features are enumerated.
                                    backup.Features = httpRequest.UserAgentInfo.Licences
                                        .Where(plugin => pluginManager.IsFeature(plugin.Nr))
                                        .Select(plugin => plugin.Nr);
                                }

                                ClientService.SetBackupAnalysis(account, backup);
                            }
                            else
                            {
                                DateTime? backupDate = null;
                                if (httpRequest.RequestLevels.Length > 2)
                                {
                                    backupDate = httpRequest.RequestLevels[1].ToDateTime();
                                }
                                httpResponse.Serialize(ClientService.GetBackupAnalysis(account, backupDate), httpRequest.Accept);
                            }
                        }
                        else if (httpRequest.RequestLevels.Length > 2 && httpRequest.RequestLevels[2].SameText("transportkey"))
                        {
                            // Path form is backups/{date}/transportkey. The date is part of the
                            // key derivation, so each backup date gets its own transport key.
                            var backup = httpRequest.RequestLevels[1].ToDateTime();

                            // The data key is looked up with the caller's password as UTF-8 bytes.
                            // The account name must be a GUID string, or the Guid constructor
                            // throws a FormatException.
                            if (ASDataKeyManager.TryGetDataKey(null, account, httpRequest.Password.ToUtf8(), out var key))
                            {
                                // The key is derived from the account GUID, the backup date and
                                // the data key, then Base64-encoded and serialized as the whole
                                // response.
                                var pKey = new Guid(account).CalcTransportKey(backup, key).ToBase64();
                                httpResponse.Serialize(pKey, httpRequest.Accept);
                                return true;
                            }
                            // When no data key is found, control jumps to the default route, which
                            // redirects the client to the storage server with a new session.
                            goto default;
                        }
                        else
                        {
                            goto default;
                        }
                        break;
                    }

                    #endregion
                    #region restores

                    case "restores":
                    {
                        // Only restores/analysis and restores/{date}/analysis are served. Every
                        // other restores path returns false.
                        if (httpRequest.RequestLevels[httpRequest.RequestLevels.Length - 1].Equals("analysis"))
                        {
                            DateTime? backupDate = null;
                            // The date comes from the second level, and only when a third level is
                            // present. Otherwise a null date is passed on to the service.
                            if (httpRequest.RequestLevels.Length > 2)
                            {
                                backupDate = httpRequest.RequestLevels[1].ToDateTime();
                            }

                            if (httpRequest.HttpMethod.SameText("PUT"))
                            {
                                // As with backups, a missing body becomes an empty analysis that
                                // query parameters then fill.
                                var restore = httpRequest.Deserialize<RestoreAnalysis>() ?? new RestoreAnalysis();
                                restore.SetPublicProperties(httpRequest.QueryParams);
                                ClientService.SetRestoreAnalysis(account, backupDate, restore);
                            }
                            else
                            {
                                httpResponse.Serialize(ClientService.GetRestoreAnalysis(account, backupDate), httpRequest.Accept);
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    }

                    #endregion
                    #region sessions

                    case "sessions":
                    {
                        // DELETE closes the session named in the path, POST creates one, and every
                        // other method lists the caller's sessions.
                        if (httpRequest.HttpMethod == "DELETE")
                        {
                            // With no session id in the path there is nothing to close; the
                            // request still counts as handled, with an empty response.
                            if (httpRequest.RequestLevels.Length <= 1)
                            {
                                break;
                            }

                            // Close session on this instance
                            if (!ClientService.CloseSession(httpRequest.RequestLevels[1]))
                            {
                                // A session this instance does not know is assumed to live on the
                                // storage server and is closed there instead.
                                ClientService.CloseSessionOnSS(callContext, server, httpRequest.RequestLevels[1]);
                            }
                            // Clears the context's session so nothing later in the call uses the
                            // closed session; the client gets 204.
                            callContext.Session = null;
                            httpResponse.StatusCode = 204;
                        }
                        else if (httpRequest.HttpMethod == "POST")
                        {
                            // Creating a session from inside another session is refused, so a
                            // session id on a create request is an error.
                            if (!String.IsNullOrEmpty(httpRequest.SessionId))
                            {
                                throw new ApplicationException("This call may not be done in the context of a session");
                            }

                            var accountProtocolVersion = ClientService.ClientProtocolVersion(account);

                            // A client older than the account's protocol is refused with 403 and
                            // an explanatory description. For example, client 5 on an account at 6
                            // is refused. If either version is unknown the check is skipped.
                            if (clientProtocol != null && accountProtocolVersion != null && clientProtocol.Value < accountProtocolVersion.Value)
                            {
                                httpResponse.StatusCode = (int)HttpStatusCode.Forbidden;
                                httpResponse.StatusDescription = "A client with protocol version {0} is not supported on an account with protocol version {1}. Please upgrade your client to the latest version.".FormatWith(clientProtocol.Value, accountProtocolVersion.Value);
                                _logger.Error(httpResponse.StatusDescription);
                                break;
                            }

                            // A ttl query value in minutes overrides the type-specific default
                            // lifetime chosen below.
                            TimeSpan? creationTtl = GetSpecifiedSessionTtl(httpRequest);
                            // The request's Host becomes the session location only on the untyped
                            // path further down.
                            string newServerAddress = httpRequest.Host;

                            HttpSession session;

                            // Get user specified session type
                            if (httpRequest.QueryParams.ContainsKey("type"))
                            {
                                string reqType = httpRequest.QueryParams["type"].ToLower();
                                int? generation = callContext.Generation;
                                // Any explicit type, even fixed, is refused for accounts of
                                // generation 1 or 2. An unknown generation (null) passes.
                                if (generation != null && generation < 3)
                                {
                                    httpResponse.StatusCode = (int)HttpStatusCode.Forbidden;
                                    // Capitalises the requested type for the message: "rolling"
                                    // becomes "Rolling", and "instantdata" is special-cased to
                                    // "InstantData".
                                    var type = reqType == "instantdata" ? "InstantData" : Char.ToUpper(reqType[0]) + reqType.Substring(1);
                                    httpResponse.StatusDescription = "{0} is not supported on a generation {1} account".FormatWith(type, callContext.Generation);
                                    _logger.Error(httpResponse.StatusDescription);
                                    break;
                                }
                                
                                // Unrecognised type values match no case, so sessionType keeps its
                                // Fixed starting value.
                                switch (reqType)
                                {
                                    case "rolling" :
                                        sessionType = HttpSessionType.Rolling;
                                        break;
                                    case "restore" :
                                        sessionType = HttpSessionType.Restore;
                                        break;
                                    case "archive" :
                                        sessionType = HttpSessionType.Archive;
                                        break;
                                    case "onceoff" :
                                        sessionType = HttpSessionType.OnceOff;
                                        break;
                                    case "backup":
                                        // When backups are disabled globally, the request is
                                        // answered with 403 but still reported as handled. The
                                        // configured reason goes only to the log.
                                        if (!Globals.AllowBackups)
                                        {
                                            httpResponse.StatusCode = (int)HttpStatusCode.Forbidden;
                                            httpResponse.StatusDescription = Properties.Resources.No_backups_allowed_Users_are_only_allowed_to_do_restores;
                                            _logger.Error(Globals.NoBackupReason + " " + httpResponse.StatusDescription);
                                            return true;
                                        }
                                        sessionType = HttpSessionType.Backup;
                                        break;
                                    case "instantdata":
                                        var instantDataPluginNr = 75; //InstantData
                                        // InstantData needs a licence for that plugin on the
                                        // account. Without it the answer is 403 and no session is
                                        // opened.
                                        if(!ClientService.HasLicenceForPlugin(account, instantDataPluginNr))
                                        {
                                            httpResponse.StatusCode = (int)HttpStatusCode.Forbidden;
                                            httpResponse.StatusDescription = "The BackupGroup has not been licenced for InstantData";
                                            _logger.Error(httpResponse.StatusDescription);
                                            return true;
                                        }

                                        // Account settings are pushed to the storage server before
                                        // the InstantData session is opened there.
                                        ClientService.UpdateAccountSettingsOnSS(callContext.UserName);

                                        sessionType = HttpSessionType.InstantData;
                                        break;
                                    case "remotetunnel":
                                        // A remote tunnel session comes straight from the storage
                                        // server and is returned as is, with 201, skipping both
                                        // the location rewrite and the common reply below.
                                        session = ClientService.GetTunnelSessionOnSS(callContext, server, creationTtl ?? ttl);
                                        httpResponse.Serialize(session, httpRequest.Accept);
                                        httpResponse.StatusCode = 201; // Created
                                        return true;
                                    case "fixed":
                                        sessionType = HttpSessionType.Fixed;
                                        break;
                                }

                                // Create session based on the session type
                                switch (sessionType)
                                {
                                    // Create session locally if it's a generic session type
                                    case HttpSessionType.Rolling:
                                    case HttpSessionType.Fixed:
                                    case HttpSessionType.OnceOff:
                                        // Generic types are created on this instance, with a
                                        // 60-minute default lifetime unless a ttl parameter was
                                        // given.
                                        session = ClientService.CreateSession(callContext, creationTtl ?? TimeSpan.FromMinutes(60), sessionType);
                                        break;
                                    // Open session on SS if it's a specific session type
                                    default:
                                        // Backup, restore, archive and InstantData sessions are
                                        // opened on the storage server with the rolling TTL
                                        // setting as their default lifetime.
                                        session = ClientService.GetSessionOnSS(callContext, server, creationTtl ?? ttl, sessionType);
                                        session.Location = "https://" + server + session.Location; // SS returns an relative url path, this will make it point to the SS
                                        break;
                                }
                            }
                            else
                            {
                                // Without a type parameter, a local fixed session is created with
                                // a 10-minute default, and its location is the host this request
                                // was sent to.
                                session = ClientService.CreateSession(callContext, creationTtl ?? TimeSpan.FromMinutes(10), sessionType);
                                session.Location = newServerAddress;
                            }

                            // Construct reply back to client
                            httpResponse.Serialize(session, httpRequest.Accept);
                            // Every created session, local or remote, is returned with 201 in the
                            // client's Accept format.
                            httpResponse.StatusCode = 201; // Created
                        }
                        else
                        {
                            // Lists the caller's sessions known to the session manager as DTOs;
                            // GetDto(true) is used for every one.
                            var sessions = SessionManager.GetSessions(callContext.UserName);
                            var list = sessions.Select(spSession => new {Session = spSession, Dto = spSession.GetDto(true)}).Select(a => a.Dto).ToList();
                            httpResponse.Serialize(list, httpRequest.Accept);
                        }
                        break;
                    }

                    #endregion
                    #region tunnel

                    // Handle request to get all a list of existing tunnel names, and return a few properties about them
                    case "tunnel":
                    {
                        // Only GET is served. Other methods are treated as handled with an empty
                        // response.
                        if (httpRequest.HttpMethod != "GET")
                        {
                            break;
                        }

                        // Expects the server address as host:port. The port falls back to
                        // default(int), 0, when ToInt cannot use the text.
                        string[] serverParts = server.Split(':');
                        string host = serverParts[0];
                        int port = serverParts[1].ToInt(default);

                        ServerResponse tunnels;
                        // Tunnels are read from the storage server's system API with admin
                        // credentials for that host and port. The proxy is disposed as soon as the
                        // call returns.
                        using (var proxy = new SPSystemApiServiceProxy(host, port, "admin", ASGlobals.GetAdminPassword(host, port), true))
                        {
                            proxy.Accept = "application/json";
                            tunnels = proxy.GetTunnelsAsServerResponse(account);
                        }
                        // The storage server's status code is relayed unchanged, and its body,
                        // when there is one, is relayed as UTF-8 JSON.
                        httpResponse.StatusCode = tunnels.StatusCode;

                        if (!tunnels.ResponseAsString.IsNullOrEmpty())
                        {
                            httpResponse.ContentType = "application/json";
                            httpResponse.OutputStream = new MemoryStream(tunnels.ResponseAsString.ToUtf8());
                        }
                        break;
                    }
                    #endregion
                    #region instrumentation
                    case "instrumentation":
                    {
                        if (httpRequest.HttpMethod != "GET")
                        {
                            break;
                        }

                        // Available to any agent through GET. Other methods are handled with an
                        // empty response.
                        httpResponse.Serialize(GetInstrumentation(), httpRequest.Accept);
                        break;
                    }
                    #endregion
                    #region data
                    case "data":
                        var apiMember = string.Empty;
                        if (httpRequest.RequestLevels.Length > 1)
                        {
                            // The second level names the data operation, for example "erasures",
                            // or the analytics event type for a POST.
                            apiMember = httpRequest.RequestLevels[1];
                        }

                        if (apiMember.SameText("erasures"))
                        {
                            // remove /(client) from httpRequest due to having gone through this method first.
                            httpRequest.PathLowerCase = httpRequest.PathLowerCase.Replace("client/", "");
                           
                            // remove the method level from the requestlevels
                            httpRequest.RequestLevels = httpRequest.RequestLevels.Skip(1).ToArray();

                            // The erasure handler's result is returned as is, so its own true or
                            // false decides whether the request counts as handled.
                            return ErasureService.HandleRequest(callContext, httpRequest, httpResponse);
                        }
                        else if (httpRequest.HttpMethod == "POST")
                        {
                            // The whole body is read as text and sent on as JSON, with the account
                            // added as extra data under AccountGuid.
                            string jsonBody = GetJsonBody(httpRequest);
                            DataAnalyticsEventArgs args = new DataAnalyticsEventArgs
                            {
                                EventType = apiMember,
                                JsonData = jsonBody,
                                AdditionalData = new Dictionary<string, string>
                                {
                                    {"AccountGuid", account}
                                } 
                            };
                            var service = new AccountServer.Analytics.DataAnalyticService();
                            // The call blocks until the analytics service answers, and its result
                            // code becomes this response's status code.
                            var responseCode = service.SendDataAsync(args).GetAwaiter().GetResult();
                            _logger.Debug($"Data analytics service response: {responseCode} {httpResponse.StatusDescription}");
                            httpResponse.StatusCode = responseCode;
                        }
                        // Data requests other than erasures or POST fall through to here and count
                        // as handled, with an empty response.
                        break;
                    #endregion
                    #region scans
                    case "scans":
                        if (httpRequest.HttpMethod == "POST")
                        {
                            // POST paths are scans/{date}/analysis and scans/{date}/queries. The
                            // date in the second level overwrites any scan date in the body.
                            if (httpRequest.RequestLevels.Length > 2)
                            {
                                switch (httpRequest.RequestLevels[2])
                                {
                                    case "analysis":
                                        var scanAnalysis = httpRequest.Deserialize<ScanAnalysis>();
                                        scanAnalysis.ScanDate = httpRequest.RequestLevels[1].ToDateTime();
                                        ClientService.ProcessScanAnalysis(account, scanAnalysis);
                                        break;
                                    case "queries":
                                        var queryResult = httpRequest.Deserialize<ScanQueryResult>();
                                        queryResult.ScanDate = httpRequest.RequestLevels[1].ToDateTime();
                                        ClientService.ProcessScanQueryResult(account, queryResult);
                                        break;
                                    default:
                                        return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else if (httpRequest.HttpMethod == "GET" && httpRequest.RequestLevels.Length > 1 && httpRequest.RequestLevels[1] == "queries")
                        {
                            var queries = ClientService.GetScanQueries(account, httpRequest.UserAgentInfo);
                            // Query results are streamed straight from the service's value, with
                            // compression configured by CompressOutputIfSupported(false) and the
                            // content type set explicitly as UTF-8 JSON.
                            httpResponse.OutputStream = queries.ToStream();
                            httpResponse.CompressOutputIfSupported(false);
                            httpResponse.ContentType = "application/json; charset=utf-8";
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    #endregion
                    default:
                        {
                            // Any other route gets a new fixed session on the storage server and a
                            // redirect there. This path is also reached by goto from the backups
                            // route.
                            HttpSession session = ClientService.GetSessionOnSS(callContext, server, ttl, HttpSessionType.Fixed);
                            string protocol = callContext.SecureConnection ? "https" : "http";

                            string location = "{0}://{1}{2}?session={3}".FormatWith(protocol, server, httpRequest.Path, session.Session);
                            if (!String.IsNullOrWhiteSpace(httpRequest.QueryStringEncoded))
                            {
                                location += "&" + httpRequest.QueryStringEncoded.Trim('&');
                            }
                            httpResponse.RedirectLocation = location;

                            break;
                        }
                }
            }
            catch (RemoteServerException e)
            {
                // Remote failures are logged only at debug level. A lock reported by the storage
                // server, as status 423 or by exception type name, becomes a local
                // AccountLockedException. Anything else is rethrown with its original stack.
                _logger.Debug(e, e.Message);
                //If account is locked, return 423, otherwise throw the exception
                if (e.StatusCode == 423 || e.ExceptionType == nameof(AccountLockedException))
                {
                    throw new AccountLockedException(e.Message, e);
                }
                throw;
            }

            // Every route that breaks out of the switch ends here and counts as handled, including
            // those that only set an error status.
            return true;
        }

        /// <summary>
        /// Generate json string from request body. Currently for data upload only
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <returns></returns>
        private string GetJsonBody(SPHttpRequest httpRequest)
        {
            // A missing or zero content length yields an empty string without touching the input
            // stream.
            if(httpRequest.ContentLength < 1)
            {
                return string.Empty;
            }

            // Reads at most ContentLength bytes from the input stream, so reading stops at the
            // declared body length.
            using var ss = new SegmentStream(httpRequest.InputStream, httpRequest.ContentLength, true);
            return ss.ReadToEndAsString();
        }

        /// <summary>
        /// Returns null when the request has no ttl parameter, so callers can tell "not given" from
        /// a given value and apply their own defaults.
        /// </summary>
        private static TimeSpan? GetSpecifiedSessionTtl(SPHttpRequest httpRequest)
        {
            TimeSpan? creationTtl = null;
            if (httpRequest.QueryParams.ContainsKey("ttl"))
            {
                // The value is taken as whole minutes, with 0 as the default. A ttl of 0 yields a
                // zero TimeSpan, not null, so the callers' defaults do not replace it.
                int ttlParam = httpRequest.QueryParams.GetValueOrDefault("ttl", 0); // Minutes
                creationTtl = TimeSpan.FromMinutes(ttlParam);
            }
            return creationTtl;
        }

        /// <summary>
        /// Contructs a DataContract that return Instrumentation information such as Platform ID and the instrumentation key.
        /// </summary>
        /// <returns></returns> 
        public InstrumentationInfo GetInstrumentation()
        {
            // When instrumentation is disabled, the key is empty and the helper is never called.
            // The platform ID is returned either way.
            string key = ASGlobals.Settings.InstrumentationEnabled ? InstrumentationHelper.GetInstrumentationKey() : "";

            var instrumentationInfo = new InstrumentationInfo
            {
                Key = key,
                PlatformID = ASGlobals.Settings.PlatformID
            };

            return instrumentationInfo;
        }
    }
}
