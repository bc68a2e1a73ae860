/*
 * Runs the server's own HTTP/1.1 and binary front end over raw sockets, with an ASP.NET Core MVC
 * host that has no socket of its own. Start loads the certificate, lets a subclass register
 * aliases and handlers, builds and starts the MVC host, then starts one accept loop per listener.
 * Each accepted connection runs HandleConnection on a pool thread, which reads the first byte to
 * choose TLS and then either the binary protocol or HTTP. HTTP requests on a connection are served
 * one after another by HandleRequest, which authenticates them and tries proxying, XML-RPC, REST
 * handlers, commands, MVC and static files in that order, stopping at the first that answers. The
 * current call travels in a CallContext held in Globals.CallContext, and the request's service
 * scope in an AsyncLocal; traffic counters and tunnel connections are static and shared by every
 * instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.WebApiCompatShim;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.OpenApi.Models;
using NLog;
using Renvinex.Utilities.FileSystem;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The listener of a server. It accepts connections on the TLS listeners (and the plain ones a
    /// server adds), reads HTTP/1.1 requests, authenticates them into a <see cref="CallContext"/> and
    /// hands each one on: XML-RPC at /RPC2, proxying and tunnels, the REST handlers registered by
    /// path, the server's commands, the in-process ASP.NET Core MVC pipeline, then static files. A
    /// connection whose first byte is no HTTP method speaks the binary backup protocol.
    /// </summary>
    public abstract class SPCommsManager
    {
        /// <summary>The key of the request's CallContext in HttpContext.Items.</summary>
        public const string SPRequestContextKey = "SPRequestContext";

        public static readonly Logger Logger = LogManager.GetLogger(nameof(SPCommsManager));

        /// <summary>
        /// One client for every instance, built from SPService's telemetry configuration;
        /// HandleRequest reports each request through it unless the request hides its telemetry.
        /// </summary>
        protected static readonly TelemetryClient TelemetryClient = new TelemetryClient(SPService.TelemetryConfiguration);

        /// <summary>The tunnel connections that backup clients hold open, by account.</summary>
        protected static readonly ConcurrentDictionary<string, CallContext> ClientTunnelConnections = new ConcurrentDictionary<string, CallContext>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The first byte of a TLS connection (a handshake record).</summary>
        private const int TlsHandshakeRecord = 0x16;

        /// <summary>
        /// Byte counters keyed by category, a tab and the remote host; entries are added on first
        /// use, no entry is removed, and GetTrafficDetails lists them sorted by this key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TrafficCounter> Traffic = new ConcurrentDictionary<string, TrafficCounter>();

        /// <summary>
        /// Cancelled by Stop: the accept loops end on it, and each connection checks it before
        /// reading its next request.
        /// </summary>
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        /// <summary>
        /// One task per listener started by Start; each ends when stopping is cancelled or its
        /// listener stops.
        /// </summary>
        private readonly List<Task> acceptLoops = new List<Task>();
        /// <summary>
        /// The generic host of the MVC pipeline, built and started by StartWebPipeline and stopped,
        /// disposed and cleared by Stop.
        /// </summary>
        private IHost webHost;
        /// <summary>
        /// The IServer the web host runs on; HandleRequest uses the MVC pipeline only once this is
        /// set.
        /// </summary>
        private InProcessServer webServer;

        /// <summary>
        /// The container the manager was built with; HandleConnection creates a scope from it for
        /// each HTTP request.
        /// </summary>
        private readonly IServiceProvider rootServiceProvider;
        /// <summary>
        /// AsyncLocal, so the scope set for one connection's request is seen only on that
        /// connection's flow of execution, while connections served at the same time each see their
        /// own or none.
        /// </summary>
        private readonly AsyncLocal<IServiceProvider> requestServiceProvider = new AsyncLocal<IServiceProvider>();

        protected SPCommsManager(IServiceProvider serviceProvider)
        {
            rootServiceProvider = serviceProvider;
        }

        /// <summary>The services of the request being served (a scope of its own), else those the manager was made with.</summary>
        protected IServiceProvider ServiceProvider => requestServiceProvider.Value ?? rootServiceProvider;

        /// <summary>The plain (non-TLS) listeners.</summary>
        protected List<TcpListener> TcpListeners { get; set; } = new List<TcpListener>();

        /// <summary>The TLS listeners.</summary>
        protected List<TcpListener> SslListeners { get; set; } = new List<TcpListener>();

        #region Authenticators

        /// <summary>
        /// Resolved again on each use from the request's scope (or the root), so an authenticator
        /// registered as scoped is the current request's.
        /// </summary>
        private IAuthenticators Authenticators => ServiceProvider.GetRequiredService<IAuthenticators>();

        /// <summary>
        /// Looks an authenticator up by its registered name; null when none is registered under it,
        /// and Authenticate skips nulls.
        /// </summary>
        private ISPUserAuthentication GetAuthenticator(string name) =>
            Authenticators.TryGetAuthenticator(name, out var authenticator) ? authenticator : null;

        /// <summary>
        /// Each property looks its authenticator up when read; AuthenticatorsFor yields them
        /// lazily, so only the ones it reaches before one succeeds are looked up.
        /// </summary>
        protected ISPUserAuthentication SPAuthenticator => GetAuthenticator(Common.Authenticators.SPAuthenticator);
        protected ISPUserAuthentication SPAdminAuthenticator => GetAuthenticator(Common.Authenticators.SPAdminAuthenticator);
        protected ISPUserAuthentication SPLogAuthenticator => GetAuthenticator(Common.Authenticators.SPLogAuthenticator);
        protected ISPUserAuthentication MirrorAuthenticator => GetAuthenticator(Common.Authenticators.MirrorAuthenticator);
        protected ISPUserAuthentication ClientAuthenticator => GetAuthenticator(Common.Authenticators.ClientAuthenticator);
        protected ISPUserAuthentication ASTokenAuthenticator => GetAuthenticator(Common.Authenticators.ASTokenAuthenticator);
        protected ISPUserAuthentication RSAuthenticator => GetAuthenticator(Common.Authenticators.RSAuthenticator);
        protected ISPUserAuthentication AccountAuthenticator => GetAuthenticator(Common.Authenticators.AccountAuthenticator);

        #endregion

        #region Start and stop

        /// <summary>
        /// Registers the aliases and the host services, builds the MVC pipeline and starts the
        /// listeners; a server that can listen nowhere does not start.
        /// </summary>
        public void Start()
        {
            // The certificate is loaded before the listeners start; a missing one only means TLS
            // connections are refused later in HandleConnection.
            LoadServerCertificate();
            RegisterUrlAliases();
            // Subclasses register their REST handlers here, before the MVC host is built and
            // before any connection can arrive.
            RegisterHostServices();
            // The MVC host is running before the first connection is accepted, since HandleRequest
            // hands requests to webServer.
            StartWebPipeline();

            // The base StartListeners reports false when no TLS listener could start.
            if (!StartListeners())
            {
                throw new StartupException(StartupError.Unknown, "No listener could be started on port " + Globals.BaseSettings.PublicPort);
            }

            // Each TLS listener gets its own accept loop; the tasks are kept in acceptLoops.
            foreach (TcpListener listener in SslListeners)
            {
                acceptLoops.Add(AcceptLoop(listener, true));
            }

            // A null TcpListeners is treated as an empty list here and in Stop.
            foreach (TcpListener listener in TcpListeners ?? new List<TcpListener>())
            {
                acceptLoops.Add(AcceptLoop(listener, false));
            }
        }

        public void Stop()
        {
            // Cancelling first lets the accept loops tell the exceptions of the stopped listeners
            // apart from real accept failures and end quietly.
            stopping.Cancel();
            // Each listener is stopped on its own, so one that throws does not keep the rest open.
            foreach (TcpListener listener in SslListeners.Concat(TcpListeners ?? new List<TcpListener>()))
            {
                try
                {
                    listener.Stop();
                }
                catch (Exception e)
                {
                    Logger.Debug(e, "Stopping listener {0}", listener.LocalEndpoint);
                }
            }

            try
            {
                // Waits at most ten seconds for the host to stop; Wait returns false on timeout
                // instead of throwing, so Dispose still runs.
                webHost?.StopAsync().Wait(TimeSpan.FromSeconds(10));
                webHost?.Dispose();
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Stopping the MVC pipeline");
            }

            // Cleared so that a second Stop skips the host.
            webHost = null;
        }

        /// <summary>
        /// Loads the TLS certificate named by the settings when none is loaded; its password is the
        /// encrypted form that its file name carries (see <see cref="ServerCertificateHelper"/>).
        /// </summary>
        private static void LoadServerCertificate()
        {
            string certFile = Globals.BaseSettings.ServerCertFile;
            // A certificate already in Globals is kept, and an empty ServerCertFile setting leaves
            // the server without one.
            if (Globals.ServerCertificate != null || string.IsNullOrEmpty(certFile))
            {
                return;
            }

            // A relative name is resolved against Globals.SettingsFolder.
            if (!Path.IsPathRooted(certFile))
            {
                certFile = Path.Combine(Globals.SettingsFolder, certFile);
            }

            // A missing file is logged and leaves Globals.ServerCertificate null, which
            // HandleConnection reports when it refuses a TLS connection.
            if (!File.Exists(certFile))
            {
                Logger.Warn("The server certificate {0} does not exist; TLS connections cannot be accepted", certFile);
                return;
            }

            try
            {
                string password = string.Empty;
                // Without a CertPassKey the certificate opens with an empty password; with one,
                // the file name without its extension must be hex, and its bytes are decrypted
                // with Blowfish in ECB mode under that key to give the password.
                if (!string.IsNullOrEmpty(Globals.CertPassKey))
                {
                    // Convert.FromHexString throws on a name of odd length or with non-hex
                    // characters; the catch below logs it and no certificate is loaded.
                    byte[] encryptedPassword = Convert.FromHexString(Path.GetFileNameWithoutExtension(certFile));
                    password = Renvinex.Utilities.Cryptography.Blowfish.BlowfishECB.DecryptToString(encryptedPassword, Globals.CertPassKey);
                }

                // Exportable loads the private key so it can be exported again from the
                // certificate.
                Globals.ServerCertificate = new X509Certificate2(certFile, password, X509KeyStorageFlags.Exportable);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Could not load the server certificate {0}: {1}", certFile, e.Message);
            }
        }

        /// <summary>
        /// Starts a TLS listener on the public port of each public address; true when one started.
        /// </summary>
        protected virtual bool StartListeners()
        {
            // Both lists are rebuilt on each call; the base class adds no plain listeners, so
            // TcpListeners stays empty unless a subclass fills it.
            SslListeners = new List<TcpListener>();
            TcpListeners = new List<TcpListener>();
            IEnumerable<string> addresses = Globals.BaseSettings.PublicIp == null || Globals.BaseSettings.PublicIp.Count == 0
                ? new[] { IPAddress.Any.ToString() }
                : Globals.BaseSettings.PublicIp;

            foreach (string address in addresses)
            {
                // Entries are trimmed first; one that is not an IP address, such as a host name,
                // is skipped with a warning and does not stop the others.
                if (!IPAddress.TryParse(address.Trim(), out IPAddress ip))
                {
                    Logger.Warn("Invalid public IP address {0}", address);
                    continue;
                }

                var listener = new TcpListener(ip, Globals.BaseSettings.PublicPort);
                // A listener that fails to bind is not kept, so only listeners that started get an
                // accept loop.
                if (StartListener(listener))
                {
                    SslListeners.Add(listener);
                    Logger.Info("Listening on {0}", listener.LocalEndpoint);
                }
            }

            return SslListeners.Count > 0;
        }

        /// <summary>Starts a listener; false when its address is taken or invalid.</summary>
        protected bool StartListener(TcpListener listener)
        {
            // Only a SocketException (address in use, or an address not on this machine) becomes
            // false; any other exception reaches the caller.
            try
            {
                listener.Start();
                return true;
            }
            catch (SocketException e)
            {
                Logger.Error("Could not listen on {0}: {1}", listener.LocalEndpoint, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts until Stop; each client goes to HandleConnection on a pool thread, so a slow
        /// client does not hold up the next accept.
        /// </summary>
        private async Task AcceptLoop(TcpListener listener, bool secure)
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // The stopping token cancels a pending accept, and listener.Stop makes one
                    // throw; both land in the first catch once stopping is set.
                    client = await listener.AcceptTcpClientAsync(stopping.Token).ConfigureAwait(false);
                }
                catch (Exception) when (stopping.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    // Any other accept failure is logged and the loop goes on to the next accept.
                    Logger.Debug(e, "Accept on {0}: {1}", listener.LocalEndpoint, e.Message);
                    continue;
                }

                // The task is not awaited: HandleConnection catches and logs its own exceptions
                // and disposes the client.
                _ = Task.Run(() => HandleConnection(client, secure));
            }
        }

        #endregion

        #region Connections

        /// <summary>
        /// Serves one TCP connection to its end: the first byte chooses TLS, then the binary
        /// protocol or HTTP, and HTTP requests are served one after another while both sides keep
        /// the connection alive.
        /// </summary>
        private void HandleConnection(TcpClient client, bool secure)
        {
            string remote = client.Client.RemoteEndPoint?.ToString();
            try
            {
                // Nagle's algorithm is off unless the settings turn it on; the receive timeout
                // bounds each blocking read, so an idle keep-alive connection ends with an
                // IOException.
                client.NoDelay = !Globals.BaseSettings.SocketNagleEnabled;
                client.ReceiveTimeout = Globals.BaseSettings.ReceiveTimeout;
                // All bytes, TLS records included, count as External traffic of the remote IP
                // address (without its port).
                Stream stream = GetTrafficCountingStream(client.GetStream(), ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(), "External");

                // The first byte decides the protocol; -1 means the client closed before sending
                // anything.
                int first = stream.ReadByte();
                if (first < 0)
                {
                    return;
                }

                if (secure && first != TlsHandshakeRecord && Globals.BaseSettings.NonSecurePublicPort == Globals.BaseSettings.PublicPort)
                {
                    // With the plain port set to the public port, the public port serves plain
                    // requests too.
                    secure = false;
                }

                if (secure)
                {
                    // On a TLS listener, a first byte that is no handshake record (when the plain
                    // and public ports differ) or a missing certificate closes the connection
                    // after a warning.
                    if (first != TlsHandshakeRecord || Globals.ServerCertificate == null)
                    {
                        Logger.Warn("TLS connection from {0} refused: {1}", remote, Globals.ServerCertificate == null ? "no server certificate" : "not a TLS handshake");
                        return;
                    }

                    // FirstByteStream hands back the byte already read, as SslStream must read the
                    // handshake record from its start.
                    var ssl = new SslStream(new FirstByteStream((byte)first, stream), false);
                    // No client certificate is asked for, SslProtocols.None lets the operating
                    // system choose the protocol versions, and revocation is not checked.
                    ssl.AuthenticateAsServer(Globals.ServerCertificate, false, SslProtocols.None, false);
                    stream = ssl;
                    // The first decrypted byte is read to choose between HTTP and the binary
                    // protocol inside the TLS stream.
                    first = stream.ReadByte();
                    if (first < 0)
                    {
                        return;
                    }
                }

                // HTTP methods start with an upper-case ASCII letter (GET, POST, HEAD...), so any
                // other first byte means the binary backup protocol; it is passed on as the
                // protocol version and the connection belongs to that protocol until it returns.
                if (first < 'A' || first > 'Z')
                {
                    var callContext = NewCallContext(client, stream, secure);
                    // Code further down, such as the XML-RPC account rule and the commands, reads
                    // the current call from Globals.CallContext; the finally below clears it.
                    Globals.CallContext = callContext;
                    BinaryRequest((byte)first, callContext, stream);
                    return;
                }

                // Only the first request is read with the byte already taken from the stream;
                // later requests on the connection start from the stream itself.
                int? firstByte = first;
                while (!stopping.IsCancellationRequested)
                {
                    SPHttpRequest request;
                    try
                    {
                        // An IOException here, such as the receive timeout on an idle keep-alive
                        // connection or a reset, ends the connection quietly.
                        request = SPHttpRequest.Read(stream, firstByte);
                    }
                    catch (IOException)
                    {
                        return;
                    }

                    firstByte = null;
                    // A null from Read ends the connection as well.
                    if (request == null)
                    {
                        return;
                    }

                    // Each request gets a fresh CallContext, so the credentials and session of one
                    // request do not carry over to the next on the same connection.
                    var response = new SPHttpResponse(stream, request);
                    var callContext = NewCallContext(client, stream, secure);
                    callContext.Request = request;
                    callContext.Response = response;
                    Globals.CallContext = callContext;

                    // Each request is served from a scope of its own, so the scoped services live for it alone.
                    using (IServiceScope scope = rootServiceProvider?.GetService<IServiceScopeFactory>()?.CreateScope())
                    {
                        // With no scope factory registered the scope is null and ServiceProvider
                        // falls back to the root provider.
                        requestServiceProvider.Value = scope?.ServiceProvider;
                        try
                        {
                            HandleRequest(callContext, request, response);
                        }
                        finally
                        {
                            // Cleared before the scope is disposed, so nothing later on this flow
                            // resolves from a disposed scope.
                            requestServiceProvider.Value = null;
                        }
                    }

                    // The connection is kept only when both the request and the response allow it;
                    // proxying and a failed send mark the response not to keep alive.
                    if (!response.KeepAlive || !request.KeepAlive)
                    {
                        return;
                    }

                    // The rest of an unread body is skipped so that the next request starts clean.
                    request.InputStream?.CopyTo(Stream.Null);
                }
            }
            catch (Exception e)
            {
                // Any failure on the connection (a TLS handshake, a reset, an error in the binary
                // protocol) is logged at debug level only.
                Logger.Debug(e, "Connection from {0}: {1}", remote, e.Message);
            }
            finally
            {
                // Runs on every exit path, the binary protocol's included: the current call is
                // cleared and the connection closed.
                Globals.CallContext = null;
                client.Dispose();
            }
        }

        private static CallContext NewCallContext(TcpClient client, Stream stream, bool secure)
        {
            return new CallContext
            {
                Client = client,
                IOStream = stream,
                SecureConnection = secure,
                RemoteAddressWithPort = client.Client.RemoteEndPoint?.ToString(),
                LocalAddress = client.Client.LocalEndPoint?.ToString()
            };
        }

        /// <summary>
        /// Serves one request: XML-RPC, proxy, REST, command, MVC, then static files. Errors become
        /// their status (401 for refused credentials, 403 for a refused access, 404, else 500).
        /// </summary>
        private void HandleRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // The telemetry is named by method and path, e.g. "GET /api/groups"; its duration is
            // taken from the CallContext's own stopwatch when reported.
            var requestTelemetry = new RequestTelemetry { Name = httpRequest.HttpMethod + " " + httpRequest.Path, Timestamp = DateTimeOffset.UtcNow };
            httpRequest.Telemetry = requestTelemetry;
            try
            {
                // CheckOrigin has already set the 403; returning lets the finally send it.
                if (!CheckOrigin(httpRequest, httpResponse))
                {
                    return;
                }

                // A SetSessionCookie request whose session is known gets a redirect; otherwise it
                // is served as a normal request.
                if (httpRequest.QueryParams.ContainsKey("SetSessionCookie") && ApplySessionCookie(callContext, httpRequest, httpResponse))
                {
                    return;
                }

                // Authentication runs for every request, anonymous or not, so later stages find
                // the session and the caller's state in callContext.
                bool authenticated = Authenticate(callContext, httpRequest);
                // Credentials that fail are refused at once; an unknown or expired session leaves the
                // request anonymous.
                if (!authenticated && httpRequest.UserName != null)
                {
                    RefuseCredentials(httpResponse);
                    return;
                }

                // Requests for another server (XML-RPC calls too) are passed on before any is served here.
                if (IsAuthenticatedProxyRequest(callContext))
                {
                    // The target's response is relayed straight to the caller's stream, so nothing
                    // is left to send here, and the connection closes after it.
                    ProxyRequest(callContext, httpRequest);
                    httpResponse.ContentAlreadyWritten = true;
                    httpResponse.KeepAlive = false;
                    return;
                }

                // Only an authenticated caller reaches the XML-RPC service; an anonymous one gets
                // 401 with a Basic challenge.
                if (httpRequest.PathLowerCase == "/rpc2")
                {
                    if (!authenticated)
                    {
                        RefuseCredentials(httpResponse);
                        return;
                    }

                    HandleXmlRpcRequest(httpRequest, httpResponse);
                    return;
                }

                // Cleared before the REST handlers, which set it again for a path they take.
                httpRequest.BasePath = string.Empty;
                if (HandleRestRequest(callContext, httpRequest, httpResponse))
                {
                    return;
                }

                // The commands get the path split into its non-empty segments, e.g. /logs/day
                // gives ["logs", "day"].
                if (httpRequest.RequestLevels.Length > 0 && HandleCustomCmdRequest(httpRequest.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), httpRequest, httpResponse))
                {
                    return;
                }

                // Anonymous requests reach the controllers too: their [Authorize] attributes and filters decide.
                if (webServer != null && HandleMvcRequest(callContext, httpRequest, httpResponse))
                {
                    return;
                }

                // Whatever no earlier stage served is tried as a static file, which answers 404
                // when there is none.
                HandleHttpRequest(callContext, httpRequest, httpResponse);
            }
            catch (UnauthorizedAccessException e)
            {
                // The exceptions map to statuses: UnauthorizedAccessException 403,
                // AccountLockedException 423, HttpException its own code, FileNotFoundException
                // 404; only the rest are logged as errors and become 500.
                SetError(httpResponse, 403, e.Message);
            }
            catch (AccountLockedException e)
            {
                SetError(httpResponse, 423, e.Message);
            }
            catch (Renvinex.Utilities.Exceptions.HttpException e)
            {
                SetError(httpResponse, e.GetHttpCode(), e.Message);
            }
            catch (FileNotFoundException e)
            {
                SetError(httpResponse, 404, e.Message);
            }
            catch (Exception e)
            {
                Logger.Error(e, "{0} {1} from {2}: {3}", httpRequest.HttpMethod, httpRequest.Path, callContext.RemoteAddress, e.Message);
                SetError(httpResponse, 500, e.Message);
            }
            finally
            {
                try
                {
                    // The response is sent unless a relay or handler already wrote both its
                    // headers and its content; a HEAD response is sent without a body.
                    if (!httpResponse.ContentAlreadyWritten || !httpResponse.HeadersWritten)
                    {
                        httpResponse.Send(httpRequest.HttpMethod == "HEAD");
                    }
                }
                catch (Exception e)
                {
                    // A failed send, e.g. the client went away, closes the connection instead of
                    // reading another request from it.
                    httpResponse.KeepAlive = false;
                    Logger.Debug(e, "Sending the response to {0}: {1}", callContext.RemoteAddress, e.Message);
                }

                // Proxied requests set HideTelemetry and are not reported; Success means a status
                // below 400.
                if (!httpRequest.HideTelemetry)
                {
                    requestTelemetry.Duration = callContext.CallDuration.Elapsed;
                    requestTelemetry.ResponseCode = ((int)httpResponse.StatusCode).ToString();
                    requestTelemetry.Success = httpResponse.StatusCode < 400;
                    TelemetryClient.TrackRequest(requestTelemetry);
                }
            }
        }

        /// <summary>
        /// Once headers are on the wire the status can no longer change, so the connection is only
        /// marked to close; otherwise any body stream already set is dropped and the message
        /// becomes a plain-text body.
        /// </summary>
        private static void SetError(SPHttpResponse httpResponse, int status, string message)
        {
            if (httpResponse.HeadersWritten)
            {
                httpResponse.KeepAlive = false;
                return;
            }

            httpResponse.StatusCode = status;
            httpResponse.StatusDescription = message;
            httpResponse.OutputStream = null;
            httpResponse.SetContent(message, "text/plain; charset=utf-8");
        }

        /// <summary>
        /// Sets 401 with a Basic challenge, to which browsers answer by asking for credentials; the
        /// body is left as it is.
        /// </summary>
        private static void RefuseCredentials(SPHttpResponse httpResponse)
        {
            httpResponse.StatusCode = 401;
            httpResponse.StatusDescription = "Unauthorized";
            httpResponse.ResponseHeaders["WWW-Authenticate"] = "Basic realm=\"StoragePlatform\"";
        }

        /// <summary>
        /// A browser request from another origin is refused unless the server allows it for the path.
        /// </summary>
        private bool CheckOrigin(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // A request without an Origin header, with an empty one or with the literal "null"
            // passes, as does a same-origin one.
            if (!httpRequest.RequestHeaders.TryGetValue("Origin", out string origin) || string.IsNullOrEmpty(origin) || origin == "null")
            {
                return true;
            }

            if (Uri.TryCreate(origin, UriKind.Absolute, out Uri originUri) &&
                string.Equals(originUri.Authority, httpRequest.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A subclass may let chosen paths through from other origins; the base class lets none
            // through.
            if (AllowSkipOriginHeaderCheck(httpRequest))
            {
                return true;
            }

            // The refusal has no body; HandleRequest returns and its finally sends the 403.
            httpResponse.StatusCode = 403;
            httpResponse.StatusDescription = "Origin not allowed";
            return false;
        }

        /// <summary>True when the request may come from another origin.</summary>
        protected virtual bool AllowSkipOriginHeaderCheck(SPHttpRequest httpRequest)
        {
            return false;
        }

        /// <summary>
        /// Takes the session and its credentials, then authenticates the request with the
        /// authenticator of its path; true when it is authenticated.
        /// </summary>
        private bool Authenticate(CallContext callContext, SPHttpRequest httpRequest)
        {
            // A known session attaches to the call; its stored credentials are used only when the
            // request brings none, so the request's own credentials win over the session's.
            if (httpRequest.SessionId != null)
            {
                var sessionManager = GetSessionManager();
                if (sessionManager != null && sessionManager.TryGetSession(httpRequest.SessionId, out SPHttpSession session))
                {
                    callContext.Session = session;
                    if (httpRequest.UserName == null)
                    {
                        httpRequest.UserName = session.UserName;
                        httpRequest.Password = session.Password;
                    }
                }
            }

            // With no user name from the request or its session and no bearer token in the
            // request, the request stays anonymous.
            if (httpRequest.UserName == null && !RequestHasBearerToken(httpRequest))
            {
                return false;
            }

            // A user name that parses as a GUID is an account; when a subclass finds its group and
            // account names they are joined with Globals.GroupAccountSeparator for the log.
            if (httpRequest.UserName != null && IsGuid(httpRequest.UserName) && GetAccountAndGroupName(httpRequest.UserName, out string groupName, out string accountName))
            {
                callContext.AccountName = groupName + Globals.GroupAccountSeparator + accountName;
            }

            // The authenticators are tried in the order AuthenticatorsFor yields them; the first
            // that accepts ends the loop, and null ones (not registered) are skipped.
            foreach (ISPUserAuthentication authenticator in AuthenticatorsFor(callContext, httpRequest))
            {
                if (authenticator != null && authenticator.Authenticate(callContext))
                {
                    // Populated marks the call as authenticated; the REST handlers refuse calls
                    // without it.
                    callContext.Populated = true;
                    if (callContext.Session != null)
                    {
                        // An existing session becomes authenticated by this request's success.
                        callContext.Session.Authenticated = true;
                    }
                    else if (GetSessionManager() is ISPSessionManager sessionManager)
                    {
                        // A caller that signed in with its credentials gets a session (in memory) that its cookie
                        // brings back, as the servers' code reads the session of every authenticated caller.
                        callContext.Session = sessionManager.CreateSession(HttpSessionType.SPSession, TimeSpan.FromMinutes(Globals.BaseSettings.SessionContextTtl), callContext, saveSession: false);
                        // The session lasts SessionContextTtl minutes, e.g. 30 gives 30 minutes,
                        // and is marked authenticated at once since this request has proved its
                        // credentials.
                        callContext.Session.Authenticated = true;
                        if (callContext.Response != null)
                        {
                            // The Session cookie carries the session id URL-encoded; with no
                            // Response on the call no cookie is set.
                            callContext.Response.Cookie = "Session=" + WebUtility.UrlEncode(callContext.Session.Id.ToString());
                        }
                    }

                    return true;
                }
            }

            // No authenticator accepted; with credentials present, HandleRequest answers 401.
            return false;
        }

        /// <summary>
        /// A bearer token in the session or the request puts the token authenticator first; then
        /// comes at most one authenticator chosen by path, except /sys/, which tries the admin and
        /// then the mirror authenticator; SPAuthenticator comes last for every path.
        /// </summary>
        private IEnumerable<ISPUserAuthentication> AuthenticatorsFor(CallContext callContext, SPHttpRequest httpRequest)
        {
            if (callContext.Session?.HasBearerToken == true || RequestHasBearerToken(httpRequest))
            {
                yield return ASTokenAuthenticator;
            }

            // The checks are ordinal on the lower-cased path, so /API/Client matches /api/client.
            string path = httpRequest.PathLowerCase;
            if (path.StartsWith("/api/logs", StringComparison.Ordinal))
            {
                yield return SPLogAuthenticator;
            }
            else if (path.StartsWith("/api/client", StringComparison.Ordinal) || path.StartsWith("/api/agents", StringComparison.Ordinal))
            {
                yield return ClientAuthenticator;
            }
            else if (path.StartsWith("/sys/", StringComparison.Ordinal))
            {
                yield return SPAdminAuthenticator;
                yield return MirrorAuthenticator;
            }
            else if (IsReportRequest(path))
            {
                yield return RSAuthenticator;
            }
            else if (path == "/rpc2" && httpRequest.UserName != null && IsGuid(httpRequest.UserName))
            {
                // The backup client calls its XML-RPC methods as its account (GUID and user key).
                yield return ClientAuthenticator;
            }

            // E.g. /api/agents tries ClientAuthenticator and then SPAuthenticator; a path matching
            // none of the branches tries only SPAuthenticator (after the token one when there is a
            // token).
            yield return SPAuthenticator;
        }

        /// <summary>A path of the report server: /report/name.</summary>
        protected static bool IsReportRequest(string pathLowerCase)
        {
            return pathLowerCase != null && pathLowerCase.StartsWith("/report/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Failure counts by caller key, compared without case, so USER@host and user@host share
        /// one count.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> failedAttempts =
            new System.Collections.Concurrent.ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counts the failed attempts of a caller (e.g. user@address): each failure after the first waits one
        /// second more than the one before, at most ten; a success clears the count.
        /// </summary>
        protected void ProgressiveBackoff(string key, bool success)
        {
            if (success)
            {
                failedAttempts.TryRemove(key, out _);
                return;
            }

            // AddOrUpdate counts atomically: the first failure stores 1 and waits nothing, the
            // second waits 1 second, the fifth 4, and from the eleventh on each waits 10.
            int failures = failedAttempts.AddOrUpdate(key, 1, (_, count) => count + 1);
            if (failures > 1)
            {
                // The wait blocks the calling thread, which for a request is its connection's
                // thread, so that caller's response is held back by the same time.
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Math.Min(failures - 1, 10)));
            }
        }

        protected static bool RequestHasBearerToken(SPHttpRequest httpRequest)
        {
            // Bearer is matched without case and with its trailing space, so "bearer abc" counts
            // and a bare "Bearer" does not.
            return httpRequest.RequestHeaders.TryGetValue("Authorization", out string authorization) &&
                   authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts any form Guid.TryParse takes, with or without braces or hyphens.
        /// </summary>
        private static bool IsGuid(string text) => Guid.TryParse(text, out _);

        /// <summary>
        /// The request's group and account name (for the log) by its account id; false when unknown.
        /// </summary>
        protected virtual bool GetAccountAndGroupName(string accountGuid, out string groupName, out string accountName)
        {
            // The base class knows no accounts, so AccountName stays unset.
            groupName = null;
            accountName = null;
            return false;
        }

        /// <summary>
        /// A once-off session asked to become a cookie: the session to keep is set as the cookie and
        /// the client is sent back to the same path without the session in its query.
        /// </summary>
        private bool ApplySessionCookie(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Without a session id in the request, or with one the session manager does not know,
            // the request is served normally.
            if (httpRequest.SessionId == null || !GetSessionManager().TryGetSession(httpRequest.SessionId, out SPHttpSession userSession))
            {
                return false;
            }

            var queryParamsToRemove = new List<string>();
            SPHttpSession sessionToSave = null;
            // A subclass may swap the session to keep and add query keys to drop; either session
            // coming back null cancels the redirect.
            SetSessionCookieFromOnceOffSession(queryParamsToRemove, ref userSession, ref sessionToSave);
            if (userSession == null || sessionToSave == null)
            {
                return false;
            }

            // The cookie carries the kept session's id, which may differ from the once-off session
            // named in the query.
            httpResponse.Cookie = "Session=" + WebUtility.UrlEncode(sessionToSave.Id.ToString());
            // The other query parameters are kept and re-encoded, key matching ignoring case:
            // /page?Session=abc&SetSessionCookie=1&x=2 redirects to /page?x=2.
            var query = httpRequest.QueryParams.Where(p => !queryParamsToRemove.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                .Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value));
            string queryString = string.Join("&", query);
            // With no parameters left the redirect goes to the bare path.
            httpResponse.RedirectLocation = httpRequest.Path + (queryString.Length > 0 ? "?" + queryString : string.Empty);
            return true;
        }

        /// <summary>
        /// Chooses the session that the cookie is to carry; by default the session itself, and the
        /// session and cookie switches leave the query.
        /// </summary>
        protected virtual void SetSessionCookieFromOnceOffSession(List<string> queryParamsToRemove, ref SPHttpSession userSession, ref SPHttpSession sessionToSaveToSessionCookie)
        {
            sessionToSaveToSessionCookie = userSession;
            queryParamsToRemove.Add("Session");
            queryParamsToRemove.Add("SetSessionCookie");
        }

        public ISPSessionManager GetSessionManager()
        {
            // Resolved from the request's scope when there is one; GetService gives null when no
            // session manager is registered.
            return ServiceProvider.GetService<ISPSessionManager>();
        }

        #endregion

        #region XML-RPC

        /// <summary>The XML-RPC service of the server.</summary>
        protected virtual SPXmlRpcService CreateXmlRpcService()
        {
            // A new service is built for each call, its constructor arguments taken from the
            // request's services.
            return ActivatorUtilities.CreateInstance<SPXmlRpcService>(ServiceProvider);
        }

        private void HandleXmlRpcRequest(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Only POST carries an XML-RPC call; other methods get 405.
            if (httpRequest.HttpMethod != "POST")
            {
                httpResponse.StatusCode = 405;
                httpResponse.StatusDescription = "XML-RPC calls are POST requests";
                return;
            }

            SPXmlRpcService service = CreateXmlRpcService();
            // An account (a caller named by its account GUID) may call only the backup client's methods; the rule
            // reads the context of the call it checks, as the service may be shared.
            bool account = IsGuid(Globals.CallContext.UserName);
            // Yields true for a caller that is no account, and for an account only for a method
            // whose name starts with backupclient. in any case, e.g. BackupClient.GetStatus passes
            // and admin.getStatus does not.
            CookComputing.XmlRpc.XmlRpcBeforeMethodInvokeHandler accountRule = (method, args) =>
                !IsGuid(Globals.CallContext.UserName) || method.StartsWith("backupclient.", StringComparison.OrdinalIgnoreCase);
            if (account)
            {
                // Added only for account callers and removed in the finally, so the handler is
                // attached only while this call runs.
                service.BeforeMethodInvoke += accountRule;
            }

            try
            {
                // Invoke reads the call from the request body and returns the reply as a stream,
                // which becomes the response body.
                httpResponse.OutputStream = service.Invoke(httpRequest.InputStream);
            }
            finally
            {
                if (account)
                {
                    service.BeforeMethodInvoke -= accountRule;
                }
            }

            // The content type is set only after the call returns, so a failing call leaves the
            // response to SetError.
            httpResponse.ContentType = "text/xml; charset=utf-8";
        }

        #endregion

        #region REST and commands

        /// <summary>
        /// Hands the request to the REST handler registered for its path; the traffic counters are
        /// served at /api/traffic/data.
        /// </summary>
        protected virtual bool HandleRestRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Checked before the route table, so no handler takes over /api/traffic/data; a
            // non-admin gets 403 from the exception.
            if (httpRequest.PathLowerCase.StartsWith("/api/traffic/data", StringComparison.Ordinal))
            {
                if (!callContext.Admin)
                {
                    throw new UnauthorizedAccessException("Traffic details are for admins");
                }

                var details = new StringBuilder();
                GetTrafficDetails(details);
                httpResponse.SetContent(details.ToString(), "text/plain; charset=utf-8");
                return true;
            }

            // Handlers are looked up by the full path; with no handler the request goes on to the
            // commands.
            var routeHandler = ServiceProvider.GetRequiredService<IHttpRouteHandler>();
            IRestHandler handler = routeHandler.GetService(httpRequest.Path);
            if (handler == null)
            {
                return false;
            }

            // A path with a handler needs an authenticated caller: an anonymous one gets 401 and
            // the request stops here.
            if (!callContext.Populated)
            {
                RefuseCredentials(httpResponse);
                return true;
            }

            // The handlers read their levels after the service path, the first two segments (/api/x, /sys/x), also
            // where they are registered deeper (/sys/accounts/data).
            string[] segments = httpRequest.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // E.g. /sys/accounts/data/42 gives BasePath /sys/accounts and levels ["data", "42"];
            // /api/x gives BasePath /api/x and levels [""].
            int baseSegments = Math.Min(2, segments.Length);
            httpRequest.BasePath = ("/" + string.Join("/", segments.Take(baseSegments))).ToLowerInvariant();
            httpRequest.RequestLevels = segments.Skip(baseSegments).ToArray();
            // Handlers can read the first level without a length check, since a path with nothing
            // past its base still gives one empty level.
            if (httpRequest.RequestLevels.Length == 0)
            {
                httpRequest.RequestLevels = new[] { string.Empty };
            }

            // A request that the handler leaves goes on to the commands, the controllers (the same path may be theirs,
            // e.g. POST /api/Groups) and the files, which answer 404 where none serves it.
            return handler.HandleRequest(callContext, httpRequest, httpResponse) || httpResponse.ContentAlreadyWritten || httpResponse.StatusCode != 200;
        }

        /// <summary>
        /// The server's commands by the first path segment: /health runs the health check, /logs/date
        /// downloads the logs of a day.
        /// </summary>
        protected virtual bool HandleCustomCmdRequest(string[] cmds, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Only the first segment is matched, without case, so /Health/x still runs the health
            // check.
            switch (cmds[0].ToLowerInvariant())
            {
                case "health":
                    try
                    {
                        // A health check that throws answers 503 with its message as both status
                        // text and body; one that returns answers 200 with OK.
                        HealthCheck();
                        httpResponse.SetContent("OK", "text/plain");
                    }
                    catch (Exception e)
                    {
                        httpResponse.StatusCode = 503;
                        httpResponse.StatusDescription = e.Message;
                        httpResponse.SetContent(e.Message, "text/plain");
                    }

                    return true;
                case "logs":
                    // The logs are for admins only; others get a 401 Basic challenge and the
                    // request stops here.
                    if (!Globals.CallContext.Admin)
                    {
                        RefuseCredentials(httpResponse);
                        return true;
                    }

                    ServiceProvider.GetRequiredService<ILogsHelper>().GetLogs(httpRequest, httpResponse);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Throws when the server is not healthy.</summary>
        protected virtual void HealthCheck()
        {
        }

        #endregion

        #region Static files

        /// <summary>
        /// Serves a file from the www root (GET and HEAD), through the URL aliases and the default file.
        /// </summary>
        protected virtual void HandleHttpRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Only GET and HEAD reach files; other methods get 404 with the path in the status
            // text.
            if (httpRequest.HttpMethod != "GET" && httpRequest.HttpMethod != "HEAD")
            {
                httpResponse.StatusCode = 404;
                httpResponse.StatusDescription = "Operation Not Found: " + httpRequest.Path;
                return;
            }

            string path = httpRequest.Path;
            // Aliases are matched on the path without trailing slashes, so /x and /x/ redirect
            // alike.
            if (Globals.UrlAlias.TryGetValue(path.TrimEnd('/'), out string alias))
            {
                httpResponse.RedirectLocation = alias;
                return;
            }

            string relativePath = path.TrimStart('/');
            // The root path serves the default file, default.htm unless a subclass names another.
            if (relativePath.Length == 0)
            {
                relativePath = GetDefaultWwwFile();
            }

            // Any .. segment is refused with 403 before the file system is touched;
            // FindPhysicalFile also checks that the full path stays under the root.
            if (relativePath.Split('/').Any(segment => segment == ".."))
            {
                httpResponse.StatusCode = 403;
                return;
            }

            FindPhysicalFile(relativePath, out FileInformation fileInfo, out bool isAttachment);
            if (fileInfo == null)
            {
                httpResponse.StatusCode = 404;
                httpResponse.StatusDescription = "File Not Found";
                return;
            }

            // A client copy as new as the file gets 304 and no body.
            if (RequestedFileIsOlder(httpRequest, httpResponse, fileInfo.LastWriteTimeUtc))
            {
                return;
            }

            // For a file a subclass marks as an attachment, the download name is the file's own
            // name.
            if (isAttachment)
            {
                httpResponse.DownloadFileName = fileInfo.Name;
            }

            httpResponse.ContentType = MimeType(fileInfo.Name);
            // Opened read-only with shared read, so several requests can read the same file at
            // once; the stream becomes the response body.
            httpResponse.OutputStream = new FileStream(fileInfo.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>The file under the www root, or null.</summary>
        protected virtual void FindPhysicalFile(string relativePath, out FileInformation fileInfo, out bool isAttachment)
        {
            isAttachment = false;
            fileInfo = null;
            string wwwRoot = Globals.BaseSettings.WwwRoot;
            // No www root configured means no static files at all.
            if (string.IsNullOrEmpty(wwwRoot))
            {
                return;
            }

            // Forward slashes become the system separator before the path is made absolute, e.g.
            // css/site.css under C:\www gives C:\www\css\site.css.
            string fullPath = Path.GetFullPath(Path.Combine(wwwRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            // The full path must start with the full www root (case aside) and name an existing
            // file; a folder does not count.
            if (!fullPath.StartsWith(Path.GetFullPath(wwwRoot), StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
            {
                return;
            }

            var file = new FileInfo(fullPath);
            fileInfo = new FileInformation
            {
                Name = file.Name,
                ParentFolder = file.DirectoryName,
                Size = file.Length,
                CreationTimeUtc = file.CreationTimeUtc,
                LastWriteTimeUtc = file.LastWriteTimeUtc,
                Attributes = file.Attributes
            };
        }

        /// <summary>The file served for the root path.</summary>
        protected virtual string GetDefaultWwwFile()
        {
            return "default.htm";
        }

        /// <summary>Registers the short paths (<see cref="Globals.UrlAlias"/>) of the server.</summary>
        protected virtual void RegisterUrlAliases()
        {
        }

        /// <summary>Registers the REST handlers of the server by path.</summary>
        protected virtual void RegisterHostServices()
        {
        }

        /// <summary>
        /// Sets Last-Modified; when the client's copy (If-Modified-Since) is as new, answers 304 and
        /// returns true.
        /// </summary>
        public static bool RequestedFileIsOlder(SPHttpRequest httpRequest, SPHttpResponse httpResponse, DateTime lastWriteTimeUtc)
        {
            // Last-Modified is set whether or not the answer is 304.
            httpResponse.LastModified = lastWriteTimeUtc;
            // The client's time is read as UTC, and the one-second slack allows for HTTP times
            // having whole seconds only: a file written at 12:00:00.700 with If-Modified-Since
            // 12:00:00 gives 11:59:59.700 < 12:00:00, so 304.
            if (httpRequest.RequestHeaders.TryGetValue("If-Modified-Since", out string since) &&
                DateTime.TryParse(since, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime sinceUtc) &&
                lastWriteTimeUtc.AddSeconds(-1) < sinceUtc)
            {
                httpResponse.StatusCode = 304;
                httpResponse.StatusDescription = "Not Modified";
                return true;
            }

            return false;
        }

        private static string MimeType(string fileName)
        {
            // Matched on the extension without case; any other extension is sent as
            // application/octet-stream.
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".htm":
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".json": return "application/json";
                case ".xml": return "text/xml";
                case ".txt": return "text/plain";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }

        #endregion

        #region Binary protocol

        /// <summary>
        /// Serves a connection of the binary backup protocol, whose first byte is its version.
        /// </summary>
        protected virtual void BinaryRequest(byte protocolVersion, CallContext callContext, Stream dataStream)
        {
            // The helper owns the connection until it returns; HandleConnection then closes it.
            ServiceProvider.GetRequiredService<IBinaryRequestHelper>().Process(protocolVersion, callContext, dataStream);
        }

        #endregion

        #region Proxy and tunnels

        /// <summary>
        /// True when the request is to be passed on to another server: by default an admin request
        /// that names another server in its Host-SS header.
        /// </summary>
        protected virtual bool IsAuthenticatedProxyRequest(CallContext callContext)
        {
            // A request without Host-SS is served here; one with it from a non-admin throws, which
            // HandleRequest turns into 403.
            if (!callContext.Request.RequestHeaders.TryGetValue("Host-SS", out string target) || string.IsNullOrEmpty(target))
            {
                return false;
            }

            if (!callContext.Admin)
            {
                throw new UnauthorizedAccessException("Only an admin may pass requests on to another server");
            }

            // A Host-SS equal to this server's own GUID is served here instead of being passed on.
            return !target.Equals(Globals.BaseSettings.ServerGuid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The server that the request is passed on to: the ip:port of its Host-SS header.</summary>
        protected virtual void GetProxyTarget(CallContext callContext, SPHttpRequest httpRequest, out bool useSsl, out string hostIp, out int hostPort)
        {
            if (!httpRequest.RequestHeaders.TryGetValue("Host-SS", out string target) || string.IsNullOrEmpty(target))
            {
                throw new InvalidOperationException("No server to pass the request on to");
            }

            int colon = target.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(target.Substring(colon + 1), out hostPort))
            {
                throw new InvalidOperationException("Invalid Host-SS header; must be in form host:port");
            }

            hostIp = target.Substring(0, colon);
            // The onward connection uses TLS exactly when the caller's did.
            useSsl = callContext.SecureConnection;
        }

        /// <summary>Passes the request on to its target server and relays the response.</summary>
        protected virtual void ProxyRequest(CallContext callContext, SPHttpRequest httpRequest)
        {
            // Marked so HandleRequest does not report it; the session id that GetProxyHeader gives
            // is not needed here.
            httpRequest.HideTelemetry = true;
            byte[] headerData = GetProxyHeader(httpRequest, out _);
            GetProxyTarget(callContext, httpRequest, out bool useSsl, out string hostIp, out int hostPort);
            ProxyRequest(callContext, httpRequest.InputStream, hostIp, hostPort, useSsl, headerData);
        }

        /// <summary>
        /// Sends the header and the body to the server at hostIp:hostPort and relays its response to
        /// the caller.
        /// </summary>
        protected void ProxyRequest(CallContext callContext, Stream inputStream, string hostIp, int hostPort, bool useSsl, byte[] headerData)
        {
            using (var target = new TcpClient())
            {
                // After connecting, the platform's intra-server timeouts apply, and the bytes
                // count as Proxy traffic of the target host.
                target.Connect(hostIp, hostPort);
                target.ReceiveTimeout = Globals.BaseSettings.IntraPlatformReceiveTimeout;
                target.SendTimeout = Globals.BaseSettings.IntraPlatformSendTimeout;
                Stream targetStream = GetTrafficCountingStream(target.GetStream(), hostIp, "Proxy");
                if (useSsl)
                {
                    // The target's certificate is checked by ServerCertificateHelper's callback,
                    // with the target's address as the host name.
                    var ssl = new SslStream(targetStream, false, ServerCertificateHelper.OnServerCertificateValidation);
                    ssl.AuthenticateAsClient(hostIp);
                    targetStream = ssl;
                }

                Relay(inputStream, targetStream, headerData, callContext.IOStream);
            }

            // Set after the relay so HandleRequest sends nothing more; an exception during the
            // relay skips it and reaches HandleRequest's catch.
            callContext.Response.ContentAlreadyWritten = true;
        }

        /// <summary>
        /// Passes the request through a backup client's tunnel connection and relays the response.
        /// </summary>
        protected void TunnelRequest(Stream inputStream, SPHttpSession session, CallContext tunnelCallContext, byte[] headerData)
        {
            // The request goes out over the stream of a connection a backup client holds open, and
            // the response comes back on it to the current call's stream.
            Logger.Debug("Tunnelling request of session {0} to {1}", session?.SessionName, tunnelCallContext.RemoteAddress);
            CallContext callContext = Globals.CallContext;
            Relay(inputStream, tunnelCallContext.IOStream, headerData, callContext.IOStream);
            callContext.Response.ContentAlreadyWritten = true;
            try
            {
                tunnelCallContext.Client?.Close();
            }
            catch (Exception)
            {
                // The tunnel is used once.
            }
        }

        /// <summary>
        /// Writes the header and the body to the target, then copies the target's response (status
        /// line, headers and body of its length, or all until it closes) back to the caller.
        /// </summary>
        private static void Relay(Stream body, Stream target, byte[] headerData, Stream caller)
        {
            // The header goes first, then the whole body; a null body sends the header alone.
            target.Write(headerData, 0, headerData.Length);
            body?.CopyTo(target);
            target.Flush();

            var header = new StringBuilder();
            string line;
            long contentLength = -1;
            bool chunked = false;
            // Reads the status line and header lines up to the empty line, keeping them with CRLF
            // restored to forward unchanged, and notes Content-Length and chunked encoding.
            do
            {
                line = ReadLine(target);
                header.Append(line).Append("\r\n");
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string name = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        // A Content-Length that does not parse leaves 0, so no body is copied.
                        long.TryParse(value, out contentLength);
                    }
                    else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && value.Equals("chunked", StringComparison.OrdinalIgnoreCase))
                    {
                        chunked = true;
                    }
                }
            }
            while (line.Length > 0);

            // Forwarded as ASCII, so a header character above 127 goes out as '?'.
            byte[] headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            caller.Write(headerBytes, 0, headerBytes.Length);
            // A chunked body is copied through HttpChunkedRequestStream on both sides and finished
            // with WriteEnd; a known length copies just that many bytes; with neither, everything
            // until the target closes is copied.
            if (chunked)
            {
                var chunks = new HttpChunkedRequestStream(target, true);
                var output = new HttpChunkedRequestStream(caller, true);
                chunks.CopyTo(output);
                output.WriteEnd();
            }
            else if (contentLength >= 0)
            {
                CopyBytes(target, caller, contentLength);
            }
            else
            {
                target.CopyTo(caller);
            }

            caller.Flush();
        }

        private static void CopyBytes(Stream source, Stream destination, long count)
        {
            // Copies exactly count bytes in blocks of up to 81920; e.g. 100000 reads 81920 and
            // then 18080.
            var buffer = new byte[81920];
            while (count > 0)
            {
                int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                // A source that ends before count bytes throws instead of returning short.
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                destination.Write(buffer, 0, read);
                count -= read;
            }
        }

        private static string ReadLine(Stream stream)
        {
            // Reads one byte at a time so no byte past the line is taken from the stream; CR is
            // dropped, LF ends the line, and each byte becomes the char of the same value.
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }

            // End of stream after some characters returns them as the last line; end of stream
            // with nothing read throws.
            if (b < 0 && line.Length == 0)
            {
                throw new EndOfStreamException("The target closed the connection");
            }

            return line.ToString();
        }

        /// <summary>
        /// The request line and headers to pass the request on with, less the headers that chose the
        /// target; sessionId is the request's session.
        /// </summary>
        protected byte[] GetProxyHeader(SPHttpRequest httpRequest, out string sessionId)
        {
            sessionId = httpRequest.SessionId;
            var header = new StringBuilder();
            // The request line is rebuilt from method, URI and version, e.g. GET /api/x?y=1
            // HTTP/1.1.
            header.Append(httpRequest.HttpMethod).Append(' ').Append(httpRequest.RequestUri).Append(' ').Append(httpRequest.ProtocolVersion).Append("\r\n");
            foreach (var pair in httpRequest.RequestHeaders)
            {
                // The routing headers Host-SS, Host-MS and Host-Client are dropped, and Connection
                // is replaced by close, so the target closes after its response, which Relay's
                // copy-until-close needs when no length is given.
                if (pair.Key.Equals("Host-SS", StringComparison.OrdinalIgnoreCase) ||
                    pair.Key.Equals("Host-MS", StringComparison.OrdinalIgnoreCase) ||
                    pair.Key.Equals("Host-Client", StringComparison.OrdinalIgnoreCase) ||
                    pair.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                header.Append(pair.Key).Append(": ").Append(pair.Value).Append("\r\n");
            }

            header.Append("Connection: close\r\n\r\n");
            // Built as UTF-8, so non-ASCII header values pass on as their UTF-8 bytes.
            return Encoding.UTF8.GetBytes(header.ToString());
        }

        /// <summary>Removes (and returns) the tunnel connection of an account.</summary>
        public static bool TryRemoveTunnelConnection(string accountGuid, out CallContext callContext)
        {
            // The lookup ignores case, as the dictionary was made with OrdinalIgnoreCase; once
            // removed, the tunnel is not found by another request.
            return ClientTunnelConnections.TryRemove(accountGuid, out callContext);
        }

        #endregion

        #region Traffic

        /// <summary>Wraps a connection's stream so that its bytes count towards its host's traffic.</summary>
        public static Stream GetTrafficCountingStream(Stream stream, string host, string category)
        {
            TrafficCounter counter = Traffic.GetOrAdd(category + "\t" + host, _ => new TrafficCounter());
            return new TrafficCountingStream(stream, counter);
        }

        /// <summary>Appends a line of bytes received and sent for each category and host.</summary>
        protected virtual void GetTrafficDetails(StringBuilder result)
        {
            foreach (var pair in Traffic.OrderBy(p => p.Key))
            {
                result.Append(pair.Key).Append('\t').Append(Interlocked.Read(ref pair.Value.BytesIn))
                    .Append('\t').Append(Interlocked.Read(ref pair.Value.BytesOut)).AppendLine();
            }
        }

        /// <summary>
        /// Public fields, so Interlocked can update them by reference.
        /// </summary>
        private sealed class TrafficCounter
        {
            public long BytesIn;
            public long BytesOut;
        }

        /// <summary>
        /// Adds bytes read to BytesIn and bytes written to BytesOut of one counter; seeking and
        /// Length throw, and disposing it disposes the inner stream.
        /// </summary>
        private sealed class TrafficCountingStream : Stream
        {
            private readonly Stream inner;
            private readonly TrafficCounter counter;

            public TrafficCountingStream(Stream inner, TrafficCounter counter)
            {
                this.inner = inner;
                this.counter = counter;
            }

            public override bool CanRead => inner.CanRead;
            public override bool CanSeek => false;
            public override bool CanWrite => inner.CanWrite;
            public override bool CanTimeout => inner.CanTimeout;
            public override int ReadTimeout { get => inner.ReadTimeout; set => inner.ReadTimeout = value; }
            public override int WriteTimeout { get => inner.WriteTimeout; set => inner.WriteTimeout = value; }
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // Counts what was actually read, so a read at the end of the stream adds 0.
                int read = inner.Read(buffer, offset, count);
                Interlocked.Add(ref counter.BytesIn, read);
                return read;
            }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                int read = await inner.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
                Interlocked.Add(ref counter.BytesIn, read);
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // A write counts its whole count once the inner write returns; a write that throws
                // is not counted.
                inner.Write(buffer, offset, count);
                Interlocked.Add(ref counter.BytesOut, count);
            }

            public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                await inner.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
                Interlocked.Add(ref counter.BytesOut, count);
            }

            public override void Flush() => inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    inner.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>A stream whose first byte was already read from the connection.</summary>
        private sealed class FirstByteStream : Stream
        {
            private readonly Stream inner;
            /// <summary>
            /// The byte still to give out (0 to 255), or -1 once it has been returned.
            /// </summary>
            private int first;

            public FirstByteStream(byte first, Stream inner)
            {
                this.first = first;
                this.inner = inner;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => inner.CanWrite;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // The first read returns just that byte however many were asked for; readers of a
                // Stream must accept short reads and read again.
                if (first >= 0 && count > 0)
                {
                    buffer[offset] = (byte)first;
                    first = -1;
                    return 1;
                }

                return inner.Read(buffer, offset, count);
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                if (first >= 0 && count > 0)
                {
                    // Goes through Read, so the byte is given out once whichever overload is
                    // called first.
                    return Task.FromResult(Read(buffer, offset, count));
                }

                return inner.ReadAsync(buffer, offset, count, cancellationToken);
            }

            public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                if (first >= 0 && buffer.Length > 0)
                {
                    buffer.Span[0] = (byte)first;
                    first = -1;
                    return new ValueTask<int>(1);
                }

                return inner.ReadAsync(buffer, cancellationToken);
            }

            /// <summary>
            /// Writes pass straight through; only reads see the pending byte.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.WriteAsync(buffer, offset, count, cancellationToken);
            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => inner.WriteAsync(buffer, cancellationToken);
            public override void Flush() => inner.Flush();
            public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    inner.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        #endregion

        #region Telemetry

        /// <summary>A telemetry event about a call, with its caller and account.</summary>
        protected static EventTelemetry GetEventTelemetry(string name, CallContext callContext, Exception exception)
        {
            // A null call context gives null properties; an exception adds its type name and
            // message, e.g. "IOException: Broken pipe".
            var telemetry = new EventTelemetry(name);
            telemetry.Properties["RemoteAddress"] = callContext?.RemoteAddress;
            telemetry.Properties["UserName"] = callContext?.UserName;
            telemetry.Properties["AccountName"] = callContext?.AccountName;
            if (exception != null)
            {
                telemetry.Properties["Exception"] = exception.GetType().Name + ": " + exception.Message;
            }

            return telemetry;
        }

        #endregion

        #region ASP.NET Core pipeline

        /// <summary>The services of the MVC pipeline that the server adds.</summary>
        protected virtual void ConfigureAdditionalServices(IServiceCollection services)
        {
        }

        /// <summary>The Swagger documents of the server's controllers.</summary>
        protected virtual void ConfigureSwagger(SwaggerGenOptions c, string baseDirectory)
        {
        }

        /// <summary>The routes (and OData routes) that the server adds.</summary>
        protected virtual void AddCustomRoutes(IRouteBuilder routes)
        {
        }

        /// <summary>The assemblies whose controllers the server serves.</summary>
        protected virtual void ConfigureApplicationParts(IMvcBuilder builder)
        {
        }

        /// <summary>Writes the response of an exception thrown by a controller.</summary>
        protected virtual WebApiExceptionHandler GetExceptionHandler()
        {
            return new WebApiExceptionHandler();
        }

        private void StartWebPipeline()
        {
            // The web host runs on InProcessServer, which opens no socket; HandleMvcRequest feeds
            // it requests from this manager's own connections.
            webServer = new InProcessServer();
            webHost = new HostBuilder()
                .ConfigureWebHost(web =>
                {
                    web.ConfigureServices(services =>
                    {
                        // This very instance is registered, so the host starts webServer and hands
                        // it its application.
                        services.AddSingleton<IServer>(webServer);
                        // The server's own start and stop run the web host; it takes none of the process's signals.
                        services.AddSingleton<IHostLifetime, HostLifetime>();
                        // The manager is a singleton of the pipeline, registered as
                        // SPCommsManager, so controllers can take it as a dependency.
                        services.AddSingleton(this);
                        ConfigureAdditionalServices(services);
                        // Every authentication call of MVC goes to NoAuthenticationScheme; the
                        // caller's user comes from the middleware in Configure, built from the
                        // CallContext.
                        services.AddAuthentication(options =>
                        {
                            options.AddScheme<NoAuthenticationScheme>(nameof(NoAuthenticationScheme), nameof(NoAuthenticationScheme));
                            options.DefaultScheme = nameof(NoAuthenticationScheme);
                        });

                        IMvcBuilder mvc = services.AddMvc(options =>
                        {
                            // UseMvc with conventional routes needs endpoint routing off.
                            options.EnableEndpointRouting = false;
                            // A ResponseMessageResult's message is written as the response (the formatter of the Web API
                            // conventions; AddWebApiConventions as a whole does not load on this ASP.NET Core).
                            options.OutputFormatters.Insert(0, new HttpResponseMessageOutputFormatter());
                            options.Conventions.Add(new WebApiActionConvention());
                        });
                        try
                        {
                            UseJsonNet(mvc);
                        }
                        catch (FileNotFoundException e)
                        {
                            // A program built without restoring since the package came in lacks it.
                            Logger.Warn("MVC keeps System.Text.Json: {0} (restore the program)", e.Message);
                        }

                        // The controllers of this assembly (ArtifactsController) serve on both servers.
                        mvc.ConfigureApplicationPartManager(manager =>
                        {
                            // Adds this assembly only when MVC has not already found it, so it is
                            // never listed twice.
                            if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == typeof(SPCommsManager).Assembly))
                            {
                                manager.ApplicationParts.Add(new AssemblyPart(typeof(SPCommsManager).Assembly));
                            }
                        });
                        // Subclasses add the assemblies of their own controllers after this one.
                        ConfigureApplicationParts(mvc);

                        services.AddSwaggerGen(c =>
                        {
                            // The title is the server's name, or StoragePlatform when it has none.
                            c.SwaggerDoc("v1", new OpenApiInfo { Title = ServerStatus.Instance.ServerName ?? "StoragePlatform", Version = Globals.Version?.ToString() });
                            ConfigureSwagger(c, AppContext.BaseDirectory);
                        });
                    });

                    web.Configure(app =>
                    {
                        // Copies the feature's CallContext into HttpContext.Items under
                        // SPRequestContextKey and sets the user to a Basic identity with the
                        // call's roles; an empty user name makes GenericIdentity unauthenticated,
                        // so [Authorize] refuses anonymous calls.
                        app.Use(async (context, next) =>
                        {
                            var callContext = context.Features.Get<CallContextFeature>()?.CallContext;
                            if (callContext != null)
                            {
                                context.Items[SPRequestContextKey] = callContext;
                                context.User = new ClaimsPrincipal(new GenericPrincipal(new GenericIdentity(callContext.UserName ?? string.Empty, "Basic"), callContext.Roles));
                            }

                            await next();
                        });
                        // Registered after the first middleware, so it handles exceptions from the
                        // Swagger and MVC stages after it.
                        WebApiExceptionHandler exceptionHandler = GetExceptionHandler();
                        app.UseExceptionHandler(new ExceptionHandlerOptions { ExceptionHandler = exceptionHandler.HandleAsync });
                        // The Swagger JSON is served at /api/swagger/v1/swagger.json and the UI at
                        // /api/swagger.
                        app.UseSwagger(c => c.RouteTemplate = "api/swagger/{documentName}/swagger.json");
                        app.UseSwaggerUI(c =>
                        {
                            c.RoutePrefix = "api/swagger";
                            c.SwaggerEndpoint("/api/swagger/v1/swagger.json", "v1");
                        });
                        app.UseMvc(routes =>
                        {
                            routes.MapRoute(WebApiActionConvention.RouteName, WebApiActionConvention.RouteTemplate);
                            AddCustomRoutes(routes);
                        });
                    });
                })
                .Build();
            // Start calls InProcessServer.StartAsync, which stores the application;
            // HandleMvcRequest can run only after it.
            webHost.Start();
        }

        /// <summary>MVC reads and writes JSON with Json.NET, as the controllers' [JsonProperty] names and Delta bodies need.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void UseJsonNet(IMvcBuilder mvc)
        {
            // In its own non-inlined method, so a missing Newtonsoft assembly throws
            // FileNotFoundException when this method is compiled, inside the caller's try.
            mvc.AddNewtonsoftJson();
        }

        /// <summary>The lifetime of the web host: it starts and stops with the server, not on the process's signals.</summary>
        private sealed class HostLifetime : IHostLifetime
        {
            /// <summary>
            /// Both complete at once, so webHost.Start returns without waiting for a signal and
            /// only Stop ends the host.
            /// </summary>
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        /// <summary>
        /// Runs the request through the MVC pipeline; false when no controller serves its path.
        /// </summary>
        private bool HandleMvcRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
        {
            // Builds the features a socket server would: request line, headers, body, connection
            // addresses and the CallContext, with the response body buffered in memory.
            var features = new FeatureCollection();
            var requestHeaders = new HeaderDictionary();
            foreach (var pair in httpRequest.RequestHeaders)
            {
                requestHeaders[pair.Key] = pair.Value;
            }

            // The query string keeps its leading ?, e.g. /api/x?a=1 gives ?a=1, the form ASP.NET
            // Core's QueryString takes.
            int query = httpRequest.RequestUri.IndexOf('?');
            features.Set<IHttpRequestFeature>(new HttpRequestFeature
            {
                Method = httpRequest.HttpMethod,
                Scheme = callContext.SecureConnection ? "https" : "http",
                Protocol = httpRequest.ProtocolVersion,
                PathBase = string.Empty,
                Path = httpRequest.Path,
                QueryString = query < 0 ? string.Empty : httpRequest.RequestUri.Substring(query),
                RawTarget = httpRequest.RequestUri,
                Headers = requestHeaders,
                Body = httpRequest.InputStream ?? Stream.Null
            });

            var responseFeature = new HttpResponseFeature { Headers = new HeaderDictionary() };
            // The whole response is buffered, so MVC's status and headers can be copied over
            // before anything goes to the client.
            var body = new MemoryStream();
            features.Set<IHttpResponseFeature>(responseFeature);
            features.Set<IHttpResponseBodyFeature>(new StreamResponseBodyFeature(body));
            features.Set<IHttpConnectionFeature>(new HttpConnectionFeature
            {
                RemoteIpAddress = (callContext.Client?.Client.RemoteEndPoint as IPEndPoint)?.Address,
                LocalIpAddress = (callContext.Client?.Client.LocalEndPoint as IPEndPoint)?.Address
            });
            features.Set(new CallContextFeature { CallContext = callContext });

            // Blocks the connection's thread until the pipeline has finished the request.
            webServer.ProcessRequestAsync(features).GetAwaiter().GetResult();

            // A 404 with an empty body means no controller took the path, and the request falls
            // through to static files; a controller's 404 with a body is kept.
            if (responseFeature.StatusCode == 404 && body.Length == 0)
            {
                return false;
            }

            httpResponse.StatusCode = responseFeature.StatusCode;
            httpResponse.StatusDescription = responseFeature.ReasonPhrase;
            foreach (var pair in responseFeature.Headers)
            {
                // Content-Length is not copied; Content-Type goes to its own property, and every
                // other header is copied with its values joined by commas through
                // StringValues.ToString.
                if (pair.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (pair.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    httpResponse.ContentType = pair.Value.ToString();
                }
                else
                {
                    httpResponse.ResponseHeaders[pair.Key] = pair.Value.ToString();
                }
            }

            // Rewound so the body is sent from its start.
            body.Position = 0;
            httpResponse.OutputStream = body;
            return true;
        }

        /// <summary>Carries the CallContext of a request into the MVC pipeline.</summary>
        private sealed class CallContextFeature
        {
            public CallContext CallContext { get; set; }
        }

        /// <summary>
        /// The server of the in-process MVC pipeline: requests come from the comms manager's own
        /// listener, not from a socket of its own.
        /// </summary>
        private sealed class InProcessServer : IServer
        {
            /// <summary>
            /// Set by StartAsync; the host must have started before any request is processed.
            /// </summary>
            private Func<IFeatureCollection, Task> process;

            public IFeatureCollection Features { get; } = new FeatureCollection();

            public Task StartAsync<TContext>(IHttpApplication<TContext> application, CancellationToken cancellationToken)
            {
                // Creates a context per request, runs the application and disposes the context; an
                // exception that escapes the pipeline is passed to DisposeContext and rethrown to
                // HandleMvcRequest, and so to HandleRequest's 500.
                process = async features =>
                {
                    TContext context = application.CreateContext(features);
                    try
                    {
                        await application.ProcessRequestAsync(context).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        application.DisposeContext(context, e);
                        throw;
                    }

                    application.DisposeContext(context, null);
                };
                return Task.CompletedTask;
            }

            public Task ProcessRequestAsync(IFeatureCollection features) => process(features);

            /// <summary>
            /// There is no socket, so stopping has nothing to close.
            /// </summary>
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public void Dispose()
            {
            }
        }

        #endregion
    }
}
