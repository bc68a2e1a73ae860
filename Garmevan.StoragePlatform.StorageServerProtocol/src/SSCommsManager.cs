/*
 * Runs the storage server's network front end on top of a shared comms base class. It registers
 * authenticators, route handlers and services, and can start plain-text listeners next to the SSL
 * ones. Incoming traffic is then routed: HTTP requests may be proxied to a mirror server, to a
 * backup client named in a Host-Client header, or back through a client tunnel held in the shared
 * ClientTunnelConnections map. Binary requests are version-checked, parsed into a
 * LegacyClientRequest and handed to one task object per command, which runs through
 * ExecuteClientTask. StartListeners sets a non-SSL listener count that the TunnelBusy reply reads
 * later, and HealthCheck probes the storage volumes and the integrity-check backlog before
 * deferring to the base check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Api.Logs;
using Garmevan.StoragePlatform.Common.Api.Agents;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.DataTransferObjects;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Authenticators;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Tasks;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Backup;
using Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Restore;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.activity;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.client;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.storage;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.system;
using Garmevan.StoragePlatform.StorageServerProtocol.Api.tasks;
using Garmevan.StoragePlatform.StorageServerProtocol.Properties;
using Resources = Garmevan.StoragePlatform.StorageServerProtocol.Properties.Resources;
using Garmevan.StoragePlatform.StorageServerProtocol.Rpc;
using Garmevan.StoragePlatform.StorageServerProtocol.Sys.Server;
using Garmevan.StoragePlatform.StorageServerProtocol.Sys.accounts.data;
using Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts;
using CookComputing.XmlRpc;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Garmevan.StoragePlatform.StorageServerProtocol
{
    /// <summary>
    /// Manages client connections.
    /// </summary>
    public class SSCommsManager : SPCommsManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Number of non-SSL listeners started by the latest StartListeners call. The TunnelBusy
        /// branch of BinaryRequest reads it to decide whether a plain-text endpoint can be offered.
        /// </summary>
        private int _nonSecureListenerCount;

        /// <summary>
        /// Supplies account managers, both for the lazily created AccountManager property and as a
        /// fresh instance for each binary request.
        /// </summary>
        private readonly ISSFactory _ssFactory;

        /// <summary>
        /// Stays null until AccountManager is first read. After that the same instance is reused by
        /// GetAccountAndGroupName.
        /// </summary>
        private IAccountManager _accountManager;
        /// <summary>
        /// Provides access to the various account management methods such as creating an account or the location of the AccountManager server
        /// </summary>
        private IAccountManager AccountManager { get { return _accountManager ?? (_accountManager = _ssFactory.CreateAccountManager()); } }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="ssFactory"></param>
        /// <param name="authenticators"></param>
        public SSCommsManager(IServiceProvider serviceProvider, ISSFactory ssFactory, IAuthenticators authenticators) : base(serviceProvider)
        {
            _ssFactory = ssFactory;

            // Four authenticator names resolve to the same SPUserAuthentication type. Mirror and
            // backup-client logins each get a type of their own.
            authenticators.Register<SPUserAuthentication>("SPAuthenticator");
            authenticators.Register<SPUserAuthentication>("SPAdminAuthenticator");
            authenticators.Register<SPUserAuthentication>("RSAuthenticator");
            authenticators.Register<SPUserAuthentication>("SPLogAuthenticator");
            authenticators.Register<MirrorUserAuthentication>("MirrorAuthenticator");
            authenticators.Register<BackupClientSessionAuthentication>("ClientAuthenticator");
        }

        /// <summary>
        /// Runs the base registrations first, then maps URL path prefixes to this server's handler
        /// types.
        /// </summary>
        protected override void RegisterHostServices()
        {
            _logger.Info("Registering host services");

            base.RegisterHostServices();

            // GetRequiredService throws if no IHttpRouteHandler has been registered, so the base
            // registration above has to provide one.
            IHttpRouteHandler routeHandler = ServiceProvider.GetRequiredService<IHttpRouteHandler>();

            // Public REST API prefixes. Each prefix is served by the handler type named in its
            // call.
            routeHandler.Register<SSSystemApiServiceHandler>("/api/system");
            routeHandler.Register<LogApiServiceHandler>("/api/logs");
            routeHandler.Register<SSActivityApiServiceHandler>("/api/activity");
            routeHandler.Register<SSTaskApiServiceHandler>("/api/tasks");
            routeHandler.Register<SSClientApiServiceHandler>("/api/client");
            routeHandler.Register<SSStorageApiServiceHandler>("/api/storage");

            // Endpoints under /sys, followed by the agents API.
            routeHandler.Register<StorageServerServiceHandler>("/sys/server");
            routeHandler.Register<SSDataServiceHandler>("/sys/accounts/data");
            routeHandler.Register<SSAccountServiceHandler>("/sys/accounts");
            routeHandler.Register<SPAgentsApiServiceHandler>("/api/agents");
        }

        /// <summary>
        /// Adds the storage-server-specific services to the container that is being built.
        /// </summary>
        protected override void ConfigureAdditionalServices(IServiceCollection services)
        {
            services.AddStorageServerServices();
        }

        /// <summary>
        /// Swagger reads the XML doc comments from StorageServerProtocol.xml, which must sit in
        /// baseDirectory.
        /// </summary>
        protected override void ConfigureSwagger(SwaggerGenOptions c, string baseDirectory)
        {
            // Set the comments path for the Swagger JSON and UI.
            c.IncludeXmlComments(Path.Combine(baseDirectory, "StorageServerProtocol.xml"));
        }

        /// <summary>
        /// Deliberately empty, so no routes are added beyond the base ones.
        /// </summary>
        protected override void AddCustomRoutes(IRouteBuilder routes)
        {
        }

        /// <summary>
        /// Registers this assembly as an MVC application part, which lets ASP.NET Core discover the
        /// controllers defined in it.
        /// </summary>
        protected override void ConfigureApplicationParts(IMvcBuilder builder)
        {
            builder.AddApplicationPart(Assembly.GetExecutingAssembly());
        }

        protected override bool StartListeners()
        {
            // Reset on every call, so restarting the listeners does not keep adding to an old
            // count.
            _nonSecureListenerCount = 0;

            // If the base SSL listeners fail, return false at once and start no plain-text
            // listeners.
            if (!base.StartListeners())
                return false;

            //Start a NON-SSL listener if configured to do so
            ushort nonSecurePort = SSGlobals.Settings.NonSecurePublicPort;
            // Plain-text listeners start only when a non-zero port is set and it differs from the
            // SSL public port. Example: PublicPort 443 with NonSecurePublicPort 80 starts them. If
            // both are 443, nothing starts and the count stays 0.
            if (nonSecurePort > 0 && SSGlobals.Settings.PublicPort != nonSecurePort)
            {
                // Replaces TcpListeners with a fresh empty list, so only listeners that actually
                // started are tracked.
                TcpListeners = new List<TcpListener>(0);
                string ip = SSGlobals.Settings.NonSecurePublicIp;
                // An empty setting or an all-addresses setting means one plain-text listener per
                // SSL listener address, rather than a single wildcard bind.
                if (ip.IsNullOrEmpty() || ip.IsAllIps())
                {
                    //start up one listener for each adapter address as we previously had so old clients don't
                    //complain about certificate invalid issues when we bind to 0.0.0.0 and they connect to the
                    //old RSAC hostname for this server (and we've since introduced adapter specific hostnames and certs)
                    foreach (TcpListener sslListener in SslListeners)
                    {
                        //extract just the IP address
                        IPAddress adapter = IPAddress.Parse(sslListener.LocalEndpoint.ToString().RemovePortNumber());
                        TcpListener listener = new TcpListener(adapter, nonSecurePort);
                        // If one adapter fails, only a warning is logged and the loop goes on to
                        // the next adapter.
                        if (StartListener(listener))
                        {
                            TcpListeners.Add(listener);
                            _nonSecureListenerCount++;
                            _logger.Info(Resources.Non_secure_listener_started_on_x, listener.LocalEndpoint);
                        }
                        else
                        {
                            _logger.Warn(Resources.Could_not_start_non_secure_listener_on_address_x, adapter, nonSecurePort);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // IPAddress.Parse throws FormatException on text that is not an address.
                        // The catch below logs that as a warning, and StartListeners still returns
                        // true.
                        TcpListener listener = new TcpListener(IPAddress.Parse(ip), nonSecurePort);
                        if (StartListener(listener))
                        {
                            TcpListeners.Add(listener);
                            _nonSecureListenerCount++;
                            _logger.Info(Resources.Non_secure_listener_started_on_x, listener.LocalEndpoint);
                        }
                        else
                        {
                            // Turns a failed start into an exception, so a parse error and a bind
                            // failure both end in the same warning.
                            throw new SocketException();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(Resources.Could_not_start_non_secure_listener_on_address_x_e, ip, nonSecurePort, e.Message);
                    }
                }
            }

            // Returns true even if no plain-text listener came up. _nonSecureListenerCount records
            // what actually started.
            return true;
        }

        /// <summary>
        /// Reads AccountGroup and AccountName from Settings.txt in the account's directory. Both
        /// keys must be present for true. Any exception along the way is swallowed, and the method
        /// returns false with both outputs set to null.
        /// </summary>
        protected override bool GetAccountAndGroupName(string accountGuid, out string groupName, out string accountName)
        {
            try
            {
                string accountDir = AccountManager.GetAccountDirectory(accountGuid);
                string settingsFile = accountDir.CombinePath("Settings.txt");
                var settings = AccountSettings.GetOrCreate(settingsFile, accountGuid);
                if (settings.TryGetValue("AccountGroup", out groupName) && settings.TryGetValue("AccountName", out accountName))
                {
                    return true;
                }
            }
            catch
            {
                // ignored
            }

            // The outputs are set again here because a first TryGetValue that succeeded may have
            // left groupName filled in while accountName was missing.
            groupName = null;
            accountName = null;
            return false;
        }

        /// <summary>
        /// The XML-RPC service is the concrete SSXmlRpcService resolved from the container.
        /// </summary>
        protected override SPXmlRpcService CreateXmlRpcService()
        {
            return ServiceProvider.GetRequiredService<SSXmlRpcService>();
        }

        /// <summary>
        /// Uses default_ss.htm when that file exists in the WWW root, and otherwise the base
        /// default page.
        /// </summary>
        protected override string GetDefaultWwwFile()
        {
            if (File.Exists(Path.Combine(Globals.BaseSettings.WwwRoot, "default_ss.htm")))
                return "default_ss.htm";
            return base.GetDefaultWwwFile();
        }

        /// <summary>
        /// Paths beginning /api/client/datachunk or /api/client/files go straight to
        /// SSClientApiServiceHandler and skip the base REST handling. The match is ordinal on the
        /// lowercased path, so the caller's casing does not matter.
        /// </summary>
        protected override bool HandleRestRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            if (httpRequest.PathLowerCase.StartsWith("/api/client/datachunk", StringComparison.Ordinal) ||
                httpRequest.PathLowerCase.StartsWith("/api/client/files", StringComparison.Ordinal))
                return ServiceProvider.GetRequiredService<SSClientApiServiceHandler>().HandleRequest(callContext, httpRequest, httpResponse);
            return base.HandleRestRequest(callContext, httpRequest, httpResponse);
        }

        /// <summary>
        /// Only cmds[0] is inspected, so the array must hold at least one element.
        /// </summary>
        protected override bool HandleCustomCmdRequest(string[] cmds, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            string cmd = cmds[0];
            switch (cmd)
            {
                case "task":
                    {
                        // The "task" command answers 404 with a Location header and a text message
                        // that point to the queue API and its Swagger page. Both are built from
                        // the request's Host, and the message is serialized to suit the Accept
                        // header.
                        string newApiLocation = "https://{0}/api/task/Queue".FormatWith(httpRequest.Host);
                        string docUrl = "https://{0}/api/swagger/index#/Queue".FormatWith(httpRequest.Host);
                        httpResponse.StatusCode = 404;
                        httpResponse.Location = newApiLocation;
                        string message = "The Task API has been moved to:\r\n{0} \r\nFor documentation, please refer to {1} \r\n".FormatWith(newApiLocation, docUrl);
                        httpResponse.Serialize(message, httpRequest.Accept);
                        return true;
                    }
                default:
                    {
                        // Every other command falls through to the base handling.
                        return base.HandleCustomCmdRequest(cmds, httpRequest, httpResponse);
                    }
            }
        }

        /// <summary>
        /// Chooses the proxy target in this order: the configured mirror when the request passes
        /// the mirror check, then a client named in the Host-Client header, otherwise the base
        /// target.
        /// </summary>
        protected override void GetProxyTarget(CallContext callContext, SPHttpRequest httpRequest, out bool useSsl, out string hostIp, out int hostPort)
        {
            if (IsValidMirrorProxyRequest(callContext))
            {
                // For a mirror, SSL follows whether the current connection is secure, read from
                // the ambient Globals.CallContext, and the address and port come from the mirror
                // settings.
                useSsl = Globals.CallContext.SecureConnection;
                hostIp = SSGlobals.Settings.MirrorIP;
                hostPort = SSGlobals.Settings.MirrorPort;
            }
            else
            {
                //Look for a GUID and port number in the Host-Client attribute and put through to local address at that port changing HTTP version to 1.0

                string hostClient;
                // The header has the form accountGuid@host:port. ParseHostClientDetails throws
                // UnauthorizedAccessException if it is malformed.
                if (httpRequest.RequestHeaders.TryGetValue("Host-Client", out hostClient))
                {
                    //this is for a client proxy
                    ParseHostClientDetails(hostClient, out string accountGuid, out hostIp, out hostPort);
                    useSsl = true; //always use SSL to proxy to client
                    // Stores the parsed account GUID in the call context for the proxying steps
                    // that follow.
                    callContext.Context = accountGuid;
                }
                else
                    base.GetProxyTarget(callContext, httpRequest, out useSsl, out hostIp, out hostPort);
            }
        }

        protected override void ProxyRequest(CallContext callContext, SPHttpRequest httpRequest)
        {
            // Hides telemetry for the outer tunnelling request so only the inner request is
            // logged.
            httpRequest.HideTelemetry = true; //proxy here, don't log the tunnelling request as well as the inner request

            // Requests with an empty password and a single path level of backups, scans or updates
            // may get credentials from the data-key cache.
            if (httpRequest.Password == string.Empty && httpRequest.RequestLevels.Length == 1)
            {
                // Check if a user password reset (PSR) has been done from agent.
                if (httpRequest.RequestLevels[0].Equals("backups") || httpRequest.RequestLevels[0].Equals("scans") || httpRequest.RequestLevels[0].Equals("updates"))
                {
                    // The cache key is the hex SHA-1 of the user name. On a hit, the Authorization
                    // header is rewritten as Basic auth with the user name and the cached key as
                    // the password, Base64-encoded.
                    if (SSGlobals.DataKeyCache.TryGetValue(httpRequest.UserName.ToSHA1Hash().ToHex(), out var datakey) && datakey != null)
                    {
                        httpRequest.RequestHeaders["Authorization"] = "Basic " + (httpRequest.UserName + ":" + datakey.FromUtf8()).ToUtf8().ToBase64();
                    }
                }
            }

            // Builds the header bytes to forward and extracts any session id carried by the
            // request.
            byte[] headerData = GetProxyHeader(httpRequest, out string sessionId);
            // The tunnel path applies only when the session id names a live session of type
            // TunnelSession. Any other request is proxied directly in the else branch.
            if (sessionId != null && GetSessionManager().TryGetSession(sessionId, out var session, null) && session.SessionType == HttpSessionType.TunnelSession)
            {
                callContext.Context = session.UserName; //Set the 'user' to be the tunnel session user so we know which client we are proxying back to
                // Keeps trying until the session expires. Each pass waits for a tunnel connection
                // from the client and uses it at most once.
                while (DateTime.UtcNow < session.Expire)
                {
                    int waitTime = 0;
                    string key = (string)callContext.Context;
                    CallContext tunnelCallContext;
                    // TryRemove takes the tunnel out of the shared map, so no other request can
                    // use the same connection at the same time. Registering again puts a new one
                    // back.
                    while (!ClientTunnelConnections.TryRemove(key, out tunnelCallContext))
                    {
                        if (waitTime == 0)
                            Logger.Debug("Waiting for tunnel connection from client at {0}", callContext.RemoteAddress);
                        // Polls every 500 ms. waitTime counts the polls, so the 61st poll (about
                        // 30.5 s) exceeds 60 and ends the wait with a 504.
                        Thread.Sleep(500);
                        waitTime += 1;
                        if (waitTime > 60) //wait up to 30 seconds to get the tunnel back
                        {
                            Logger.Warn("Timeout waiting for tunnel connection from client service for session " + sessionId);
                            callContext.Response.StatusCode = 504;
                            callContext.Response.StatusDescription = "Timeout waiting for tunnel connection from client service";
                            return;
                        }
                    }

                    try
                    {
                        // Writing a single byte probes the tunnel. A dead client throws here,
                        // before any request data is sent.
                        tunnelCallContext.IOStream.WriteByte(1); //will fail if client went away
                        //Log details about the remote connection that was just tunnelled back
                        string remoteIDName = session.UserName;
                        // When the tunnel context holds AccountSettings, the log label becomes
                        // group plus separator plus account name. Otherwise it stays the session
                        // user name.
                        if (tunnelCallContext.Context is AccountSettings settings)
                        {
                            remoteIDName = settings.AccountGroup + Globals.GroupAccountSeparator + settings.AccountName;
                        }
                        Logger.Info($"{remoteIDName}: Remote connection from {session.Context} at {callContext.RemoteAddress} to Backup Client at {tunnelCallContext.RemoteAddress}");
                        TunnelRequest(httpRequest.InputStream, session, tunnelCallContext, headerData);
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("Client at " + tunnelCallContext.RemoteAddress + " closed the tunnel connection: " + ex.Message);
                        // The loop comes round again with waitTime reset to 0 and waits for a
                        // fresh tunnel, until the session expires.
                        continue; //Loop around and wait for a new connection
                    }

                    // Leaves after one attempt through a working tunnel, whatever the outcome of
                    // TunnelRequest.
                    break; //Only ever want to resend once; if there is any kind of error, just leave it to the client to start again
                }
            }
            else
            {
                // A request without a tunnel session resolves its target through GetProxyTarget
                // and is forwarded with the same header bytes.
                GetProxyTarget(callContext, httpRequest, out bool useSsl, out string hostIp, out int hostPort);
                ProxyRequest(callContext, httpRequest.InputStream, hostIp, hostPort, useSsl, headerData);
            }
        }

        private static void ParseHostClientDetails(string hostClient, out string accountGuid, out string hostIp, out int hostPort)
        {
            int guidIndex = hostClient.IndexOf('@');
            int portIndex = hostClient.LastIndexOf(':');
            if (guidIndex < 0 || portIndex < guidIndex)
                throw new UnauthorizedAccessException("Invalid Host-Client header; must be in form accountGuid@hostName:port");
            accountGuid = hostClient.Remove(guidIndex);
            if (!accountGuid.IsGuid())
                throw new UnauthorizedAccessException("Invalid Host-Client header; must be in form accountGuid@hostName:port");
            hostIp = hostClient.Substring(guidIndex + 1, portIndex - guidIndex - 1);
            hostPort = hostClient.Substring(portIndex + 1).ToInt();
        }

        /// <summary>
        /// Any one of the three checks is enough. Evaluation stops at the first true, so the client
        /// check, which makes a network call, runs only when the mirror check fails.
        /// </summary>
        protected override bool IsAuthenticatedProxyRequest(CallContext callContext)
        {
            return IsValidMirrorProxyRequest(callContext) || IsValidClientProxyRequest(callContext) || base.IsAuthenticatedProxyRequest(callContext);
        }

        private bool IsValidMirrorProxyRequest(CallContext callContext)
        {
            SPHttpRequest httpRequest = callContext.Request;

            // A missing or empty Host-MS header means this is not a mirror proxy request.
            if (!httpRequest.RequestHeaders.TryGetValue("Host-MS", out var hostMS) || string.IsNullOrEmpty(hostMS))
            {
                // "Not a valid proxy request (no Host-MS header specified)"
                return false;
            }

            // Records the header on the request's telemetry when telemetry is attached.
            if (httpRequest.Telemetry != null)
                httpRequest.Telemetry.Properties["Host-MS"] = hostMS;

            // Host-MS holds a comma-separated list of server GUIDs. The request counts as a mirror
            // request only if one of them matches this server's GUID.
            string[] serverGuids = hostMS.CSVtoArray<string>();
            string thisServerGuid = Globals.BaseSettings.ServerGuid;
            if (!serverGuids.Any(guid => guid.SameText(thisServerGuid)))
            {
                // "Not a valid proxy request (Host-MS header did not match this server)"
                return false;
            }

            // A matching header with no mirror IP configured throws instead of returning false.
            if (SSGlobals.Settings.MirrorIP.IsNullOrEmpty())
            {
                throw new InvalidOperationException("Unable to proxy to non-existent mirror");
            }

            return true;
        }

        private bool IsValidClientProxyRequest(CallContext callContext)
        {
            //Always valid if tunnelling back through a client tunnel, unless the request is for /api/agents session start (backup monitor session start)
            if (callContext.Session?.SessionType == HttpSessionType.TunnelSession &&
                !callContext.Request.BasePath.StartsWith("/api/agents")) // To bypass the agent API for monitor session start
                return true;

            // Outside a tunnel session, the caller must name the client in a Host-Client header.
            SPHttpRequest httpRequest = callContext.Request;

            if (!httpRequest.RequestHeaders.TryGetValue("Host-Client", out string hostClient))
            {
                // "Not a valid proxy request (no Host-Client header specified)"
                return false;
            }

            // As with Host-MS, the header value is copied into telemetry when telemetry is
            // attached.
            if (httpRequest.Telemetry != null)
                httpRequest.Telemetry.Properties["Host-Client"] = hostClient;

            // A malformed header throws UnauthorizedAccessException here instead of returning
            // false.
            ParseHostClientDetails(hostClient, out string accountGuid, out string hostIp, out int hostPort);

            _logger.Debug("Retrieving account settings from client at {0}:{1}", hostIp, hostPort);

            XmlRpcStruct clientSettings;
            SPHttpRequest req = callContext.Request;
            // Calls the named client over XML-RPC with the caller's user name and password. The
            // account GUID the client reports must match the one in the header.
            using (ClientXmlRpcClient client = new ClientXmlRpcClient(hostIp, hostPort, req.UserName, req.Password))
            {
                clientSettings = client.GetAccountSettings();
            }

            if (!clientSettings.TryGetValue("accountGuid", out object clientAccountGuid))
            {
                // Keep-alive is switched off before throwing, so the connection is not reused
                // after the rejection.
                callContext.Response.KeepAlive = false;
                throw new UnauthorizedAccessException("No account GUID returned from client at " + hostIp.ToIpPort(hostPort));
            }

            if (!clientAccountGuid.ToString().SameText(accountGuid))
            {
                callContext.Response.KeepAlive = false;
                throw new UnauthorizedAccessException("Non-matching account GUID returned from client at " + hostIp.ToIpPort(hostPort));
            }

            return true;
        }

        protected override void BinaryRequest(byte protocolVersion, CallContext callContext, Stream dataStream)
        {
            // Version 0 means the handshake succeeded but no request follows, so nothing is read
            // or written.
            if (protocolVersion == 0)
            {
                // connection was successfully established, but packet not expected
                return;
            }

            //Check for a soon to be deprecated protocol version, as there is no point processing a request if the client will just try again a couple of minutes later
            if (protocolVersion < Globals.MinProtocolVersion)
            {
                // A version below the minimum or above the maximum is only logged. Nothing is
                // written back to the client.
                _logger.Warn(Resources.Protocol_version_x_is_no_longer_supported, protocolVersion);
                return;
            }

            //Check for protocol too high; 'throw' always gets thrown up to this level, so we can log the error on the client in this way, without risking leaving random streams/operations open
            if (protocolVersion > Globals.MaxProtocolVersion)
            {
                _logger.Error(Resources.Only_protocol_versions_up_to_x_are_supported_not_y, Globals.MaxProtocolVersion, protocolVersion);
                return;
            }

            try
            {
                // Wire layout: an args string with a 32-bit length prefix, then an Int32 body
                // length, then that many bytes of request body.
                string args = dataStream.ReadString(SegmentHeaderFormat.SegmentLength32);
                int len = dataStream.ReadInt32();
                LegacyClientRequest req;
                // The MemoryStream's length is set to len so that GetBuffer exposes len bytes for
                // ReadBuffer to fill directly. A negative len throws, and the general catch below
                // logs it.
                using (MemoryStream ms = new MemoryStream(len))
                {
                    ms.SetLength(len);
                    dataStream.ReadBuffer(ms.GetBuffer(), 0, len);
                    req = new LegacyClientRequest(ms);
                }

                // The password and key come from the name/value text in args, not from the request
                // body.
                req.PasswordLegacy = args.GetValueForName("password", true);
                req.UserKeyLegacy2 = args.GetValueForName("key", true).ToLegacyBytes();
                //This is the protocol version determined by the initial handshake message, not the version encoded in later protocols, so we set it explicitly here
                req.ProtocolVersion = protocolVersion;

                //Default is to include all settings in the request audit log.  However, this can be changed as appropriate
                //once we know more about it.
                callContext.AccountName = "<BackupClient>";

                if (req.Settings != null)
                {
                    // The timeout is in milliseconds. Only values of 1000 or more are applied, so
                    // the default of -1 leaves the stream's timeouts alone. Example: 30000 sets
                    // 30-second read and write timeouts.
                    int timeout = req.Settings.GetValueOrDefault("connection.timeout", -1); //milliseconds
                    if (timeout >= 1000)
                    {
                        // Setting a timeout on a Stream that cannot time out throws
                        // InvalidOperationException, which is why CanTimeout is checked first.
                        if (dataStream.CanTimeout)
                        {
                            SPUtils.LogMessage(_logger, LogLevel.Debug, Globals.BaseSettings.RpcColor, req.GroupName, req.AccountGuid, req.AccountName, "Setting socket time-out to {0:N0} ms", timeout);
                            dataStream.ReadTimeout = timeout;
                            dataStream.WriteTimeout = timeout;
                        }
                    }
                }

                // ClientProxy wraps the data stream for the tasks and is disposed when dispatch
                // finishes.
                using (ClientProxy client = new ClientProxy(dataStream))
                {
                    SPUtils.LogMessage(_logger, LogLevel.Info, Globals.BaseSettings.RpcColor, req.GroupName, req.AccountGuid, req.AccountName, Resources.Client_login_from_x_protocol_version_y_using_z_connection, callContext.RemoteAddress, protocolVersion, callContext.SecureConnection ? "SSL" : Resources.non_secure);

                    // A new account manager is created for each binary request instead of using
                    // the cached AccountManager property.
                    IAccountManager accountManager = _ssFactory.CreateAccountManager();

                    // When the client sends no account GUID, it is looked up from group and
                    // account name. If it is still empty, the thrown exception is logged by the
                    // general catch.
                    if (req.AccountGuid.IsNullOrEmpty())
                    {
                        //Only occurs with older clients; IDC does not use it
                        req.AccountGuid = accountManager.GetAccountGuid(req.GroupName, req.AccountName);
                        if (req.AccountGuid.IsNullOrEmpty())
                            throw new Exception(Resources.Account_Guid_is_not_set_for_account_x.FormatWith(req.GroupName, req.AccountName));
                    }

                    SPUtils.LogMessage(_logger, LogLevel.Debug, Globals.BaseSettings.RpcColor, req.GroupName, req.AccountGuid, req.AccountName, "Account GUID = {0}", req.AccountGuid);

                    string accountDir = accountManager.GetAccountDirectory(req.AccountGuid);
                    // An account with no storage folder gets byte 4 and no task runs.
                    if (!Directory.Exists(accountDir))
                    {
                        SPUtils.LogMessage(_logger, LogLevel.Error, Globals.BaseSettings.ErrorColor, req.GroupName, req.AccountGuid, req.AccountName, Resources.Account_does_not_have_a_storage_folder_on_this_server, req.AccountGuid);
                        //Client will disconnect if it receives 4
                        dataStream.WriteByte(4);
                    }
                    else
                    {
                        // A move or copy in progress raises AccountLockedException. The catch
                        // below sends InfoCode.AccountLocked to the client.
                        if (this.IsMoveCopyInProgress(accountDir))
                        {
                            throw new AccountLockedException($"A Move or Copy Task is running for account {req.AccountName}. The Account is locked until this task completes");
                        }

                        // Dispatches on the request id. An unknown id throws
                        // ArgumentOutOfRangeException, which the general catch logs as an error.
                        switch ((SSClientRequestCommand)req.RequestId)
                        {
                            // Blocked version-5 backups are answered inside BlockSEVersion5Backup,
                            // so the method just returns.
                            case SSClientRequestCommand.Backup:
                                //block version 5 BE backups - no need to check here that req.Type == ClientType.V6
                                if (BlockSEVersion5Backup(req, dataStream))
                                    return;

                                BaseClientRequest task;
                                // DorlelioHala clients get no task object. They receive a success
                                // byte, then a length-prefixed UTF-8 key=value string built from
                                // this host, the public port and the account GUID. One byte is
                                // then read back, and if it is 4 a 0 byte is returned.
                                if (req.Type == ClientType.DorlelioHala)
                                {
                                    dataStream.WriteUInt8(0); //The client is expecting the requestId to succeed
                                    byte[] ver =
                                        ("latest_ver=52," + "fileserverip=" + Globals.Host
                                         + ",fileserverport=" + Globals.BaseSettings.PublicPort.ToInvariantString()
                                         + ",status=1,username=" + req.AccountGuid + ",limit=102400,command=0,hardlimit=104448,display_advert=true").ToUtf8();
                                    dataStream.WriteInt32(ver.Length);
                                    dataStream.Write(ver);

                                    var returnCode = dataStream.ReadByte();
                                    if (returnCode == 4)
                                    {
                                        dataStream.WriteUInt8(0);
                                    }
                                }
                                else
                                {
                                    // Generation 3 requests use the unqualified Backup type. All
                                    // other generations use the fully qualified Gen1 backup task.
                                    task = req.Generation == 3 ? new Backup(client, req) : new Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Backup.Backup(client, req);
                                    ExecuteClientTask(task);
                                }
                                break;

                            case SSClientRequestCommand.Restore:
                                ExecuteClientTask(new Restore(client, req));
                                break;

                            case SSClientRequestCommand.Login:
                                // Login and IdleCheck are both served by BaseClientRequestLogin.
                                ExecuteClientTask(new BaseClientRequestLogin(client, req));
                                break;

                            case SSClientRequestCommand.BriefCase:
                                ExecuteClientTask(new BriefCase(client, req));
                                break;

                            case SSClientRequestCommand.IdleCheck:
                                ExecuteClientTask(new BaseClientRequestLogin(client, req));
                                break;

                            case SSClientRequestCommand.Search:
                                ExecuteClientTask(new Search(client, req));
                                break;

                            case SSClientRequestCommand.RestorePush:
                                ExecuteClientTask(new RestorePusher(client, req));
                                break;

                            case SSClientRequestCommand.SpeedTest:
                                // The boolean passed to SpeedTest is the only difference between
                                // the SpeedTest and AsyncSpeedTest commands.
                                ExecuteClientTask(new SpeedTest(client, req, false));
                                break;

                            case SSClientRequestCommand.AsyncSpeedTest:
                                ExecuteClientTask(new SpeedTest(client, req, true));
                                break;

                            case SSClientRequestCommand.TunnelBusy:
                                // Replies NothingToReturn when no plain-text port is set, or when
                                // no plain-text listener started and the port differs from
                                // PublicPort. If the port equals PublicPort, the reply is AllOk
                                // with that port even though StartListeners started no separate
                                // listener.
                                ushort nonSecurePort = SSGlobals.Settings.NonSecurePublicPort;
                                if (nonSecurePort == 0 || (_nonSecureListenerCount == 0 && nonSecurePort != Globals.BaseSettings.PublicPort))
                                {
                                    client.IOStream.WriteUInt8((byte)InfoCode.NothingToReturn);
                                }
                                else
                                {
                                    client.IOStream.WriteUInt8((byte)InfoCode.AllOk);
                                    string ip = SSGlobals.Settings.NonSecurePublicIp;
                                    if (ip.IsNullOrEmpty() || ip.IsAllIps())
                                    {
                                        // With no specific plain-text IP configured, the reply
                                        // uses the local address this connection arrived on,
                                        // without its port.
                                        ip = callContext.LocalAddress.RemovePortNumber();
                                    }
                                    // The endpoint is sent as a length-prefixed UTF-8 "ip:port"
                                    // string.
                                    byte[] result = (ip.ToIpPort(nonSecurePort)).ToUtf8();
                                    client.IOStream.WriteInt32(result.Length);
                                    client.IOStream.Write(result);
                                }
                                break;

                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                }
            }
            catch (AccountLockedException ex)
            {
                // Tells the client the account is locked, then logs the message as a warning
                // together with any context properties carried by the exception.
                dataStream.WriteByte((byte)InfoCode.AccountLocked);
                var logInfo = new LogEventInfo(LogLevel.Warn, _logger.Name, ex.Message);
                ex.LogContext?.ForEach(kvp => logInfo.Properties[kvp.Key] = kvp.Value);
                _logger.Log(logInfo);
            }
            catch (IOException ioex)
            {
                // IO failures are logged as warnings. Every other exception is logged as an error.
                _logger.Warn(ioex, string.Format(Resources.Un_handled_error_in_binary_request_e, ioex.Message));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, string.Format(Resources.Un_handled_error_in_binary_request_e, ex.Message));
            }
            finally
            {
                // An IOException from the final flush is ignored, so a client that has already
                // gone away adds no further error.
                try
                {
                    //The using-block will dispose the stream - make sure it flushes first, as otherwise the client may try to read the protocol version, where there is no data yet, getting zero, versus the real update protocol version
                    dataStream.Flush();
                }
                catch (IOException)
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Checks if there is a move copy in progress on the storage server...
        /// </summary>
        /// <param name="accountDir"></param>
        /// <returns></returns>
        internal bool IsMoveCopyInProgress(string accountDir)
        {
            // Searches LocalSettings.txt, lowercased, for the exact text
            // "movecopyinprogress=true". Example: "MoveCopyInProgress=True" matches. A missing
            // file returns false.
            string localSettingsPath = accountDir.CombinePath("LocalSettings.txt");
            if (Storage.FileSystem.FileExists(localSettingsPath))
            {
                // The file is opened with FileShare.ReadWrite, so a process that has it open for
                // writing does not block this read.
                using (StreamReader sr = new StreamReader(localSettingsPath.ReadFile(FileShare.ReadWrite)))
                {
                    return sr.ReadToEnd().ToLowerInvariant().Contains("movecopyinprogress=true");
                }
            }
            return false;
        }

        /// <summary>
        /// Logs the request info, then runs the task inside a using block. An exception from
        /// Execute is stored in AmbientException instead of being rethrown, and the task is
        /// disposed afterwards. The outer catch logs failures from the logging calls or from
        /// disposal.
        /// </summary>
        private static void ExecuteClientTask(BaseClientRequest clientTask)
        {
            if (clientTask == null)
                throw new ArgumentNullException(nameof(clientTask));

            try
            {
                using (clientTask)
                {
                    clientTask.Log(LogLevel.Info, String.Format(Resources.Info_String_x, clientTask.Request.InfoString));
                    // The Backup Operator line is logged only when the flag is present and true.
                    if (clientTask.Request.BackupOperatorEnabled.HasValue)
                    {
                        if (clientTask.Request.BackupOperatorEnabled.Value)
                            clientTask.Log(LogLevel.Info, Resources.Backup_Operator_enabled);
                    }

                    try
                    {
                        clientTask.Execute();
                    }
                    catch (Exception ex)
                    {
                        clientTask.AmbientException = ex;
                    }
                }
            }
            catch (Exception ex)
            {
                // this is a really un-handled exception, generally for some IO error or something.
                _logger.Error(ex, String.Format(Resources.Un_handled_error_e, ex.Message));
            }
        }

        /// <summary>
        /// Returns true only for a major version of 5 or lower, a DorlelioDirect or dotCloudDirect
        /// client, and a "backup" request. Example: version 5.2 direct backup writes the block
        /// code, logs it and returns true, while 6.0 returns false at once.
        /// </summary>
        private static bool BlockSEVersion5Backup(IClientRequest req, Stream dataStream)
        {
            if (req.Version.Major > 5)
                return false;
            if ((req.Type != ClientType.DorlelioDirect && req.Type != ClientType.dotCloudDirect) || req.Request != "backup")
                return false;

            dataStream.WriteUInt8((byte)InfoCode.BlockSEVersion5BackupError);
            SPCommsManager.Logger.Error(Globals.NoBackupReason + Resources.No_version_5_backups_allowed);
            return true; //we handled it
        }

        /// <summary>
        /// Gets the list of the tunnel connections for all currently logged in clients
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<dtoTunnelConnection> TunnelConnections()
        {
            // The projection is lazy LINQ, so it reads the tunnel map when the caller enumerates
            // it. Server is the same host and public port for every entry.
            return ClientTunnelConnections.Select(t => new dtoTunnelConnection
            {
                Server = Globals.Host.ToIpPort(SSGlobals.Settings.PublicPort),
                AccountGuid = t.Key,
                Brand = t.Value.Request?.UserAgentInfo?.BrandId,
                AccountName = t.Value.AccountName,
                ClientIp = t.Value.RemoteAddress,
                ClientVersion = t.Value.Request?.UserAgentInfo?.VersionString,
                ClientOS = t.Value.Request?.UserAgentInfo?.OS,
                Duration = t.Value.CallDuration.Elapsed
            });
        }

        /// <summary>
        /// This registers a tunnel only; there is only supposed to be _one_ tunnel at a time for each client at any time
        /// </summary>
        /// <param name="callContext"></param>
        public static void RegisterTunnelConnection(CallContext callContext)
        {
            // Only the listed properties are copied into the context that is stored for the
            // tunnel.
            CallContext newContext = new CallContext
            {
                Response = callContext.Response,
                Request = callContext.Request,
                Client = callContext.Client,
                Context = callContext.Context,
                IOStream = callContext.IOStream,
                RemoteAddressWithPort = callContext.RemoteAddressWithPort,
                AccountName = callContext.AccountName
            };

            //do this first as we don't hold a lock but want to know the old context
            EventTelemetry eventTelemetry = null;
            // The map is keyed by the request's user name, the same key that ProxyRequest removes.
            // On replacement, telemetry about the old connection is captured and the old client is
            // closed. Failures in that step are ignored, and the new context is stored either way.
            ClientTunnelConnections.AddOrUpdate(callContext.Request.UserName, _ =>
            {
                _logger.Debug("Client " + callContext.AccountName + " at " + callContext.RemoteAddress + " registered a new tunnel connection");
                return newContext;
            }, (_, oldContext) =>
            {
                try
                {
                    eventTelemetry = GetEventTelemetry("Tunnel Re-Registered", callContext, null);
                    eventTelemetry.Properties["OldRemoteAddress"] = oldContext.RemoteAddress;
                    eventTelemetry.Metrics.Add("IdleDurationMs", oldContext.CallDuration.Elapsed.TotalMilliseconds);
                    oldContext.Client.Close();
                }
                catch (Exception)
                {
                    //ignore
                }
                _logger.Debug("Client " + callContext.AccountName + " at " + callContext.RemoteAddress + " registered a new tunnel connection while an old one was still open");
                return newContext;
            });

            // The update branch sets eventTelemetry only on re-registration. Otherwise a "Tunnel
            // Registered" event is built here, so exactly one event is tracked.
            eventTelemetry = eventTelemetry ?? GetEventTelemetry("Tunnel Registered", callContext, null);
            TelemetryClient.TrackEvent(eventTelemetry);
        }

        /// <summary>
        /// Looks up the tunnel without removing it, unlike ProxyRequest, which takes it out of the
        /// map.
        /// </summary>
        public static bool TryGetTunnelContext(string accountGuid, out CallContext context)
        {
            return ClientTunnelConnections.TryGetValue(accountGuid, out context);
        }

        /// <summary>
        /// Each storage volume needs at least 1 GiB free (1073741824 = 1024^3 bytes) and must
        /// accept a 64 KiB random-data test file opened with DeleteOnClose. Any failure throws. The
        /// integrity-check backlog is checked after that.
        /// </summary>
        protected override void HealthCheck()
        {
            foreach (string storageVolume in SSGlobals.Settings.StorageVolumes)
            {
                SPDriveInfo driveInfo = storageVolume.GetDriveInfo();
                // This check sits outside the try, so its message is not wrapped with the volume
                // name.
                if (driveInfo.AvailableFreeSpace < 1073741824) // 1 gigabyte
                    throw new Exception("Storage volume is full");

                try
                {
                    const int size = 64 * 1024; //64k
                    string testFile = Path.Combine(storageVolume, Guid.NewGuid().ToString());
                    byte[] data = new byte[size];
                    using (FileStream fs = Storage.FileSystem.OpenFile(testFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, FileOptions.DeleteOnClose, false, size))
                    {
                        fs.Write(data.FillWithRandomData(), 0, data.Length);
                    }
                }
                catch (Exception ex)
                {
                    // Wraps the write failure with the volume path and keeps only the inner
                    // message.
                    throw new Exception("Health check on " + storageVolume + " failed: " + ex.Message);
                }
            }

            //And check that there are not too many integrity checks queued....
            int icTasksRunning = ActivityManager.Instance.GetActivitySummary().Where(a => a.Activity == (int)ActivityType.AccountIntegrityCheck).Select(a => a.ActivityCount).FirstOrDefault();
            // The running count is the summary row for integrity checks, or 0 when there is none,
            // and it is added to the number of queued integrity checks.
            int icTasksQueued = ActivityManager.Instance.QueuedActivity.Count(a => a.Value.ActivityType == ActivityType.AccountIntegrityCheck);
            // Example: 3 running plus 8 queued is 11, which exceeds a MaxICHealthCheck of 10 and
            // fails the health check.
            if (icTasksRunning + icTasksQueued > SSGlobals.Settings.MaxICHealthCheck)
                throw new Exception($"Too many IntegrityChecks are queued ({icTasksRunning + icTasksQueued}), MaxICHealthCheck is set to {SSGlobals.Settings.MaxICHealthCheck}");

            //call base last to avoid adding another timeslot for us...
            base.HealthCheck();
        }
    }
}
