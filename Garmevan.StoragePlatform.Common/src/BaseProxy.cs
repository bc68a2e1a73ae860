/*
 * Sends HTTP/1.1 requests over a raw TCP socket, optionally wrapped in TLS, writing the request
 * header by hand. It returns an SPHttpPendingRequest from which the caller reads the response.
 * InitiateRequest builds the status line and headers and adds credentials. It then reuses the
 * kept-alive connection or opens a new one, and writes the header and body. A body prepared by
 * Serialize waits in contentStream until the next InitiateRequest sends it. Plain-HTTP requests
 * get their session from the remote server through a separate, lazily created ICommonServerService
 * proxy. Dispose closes both the socket and that proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Logging;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.Common
{
   /// <summary>
   /// Re-usable class for opening web connections to remote servers
   /// </summary>
   public class BaseProxy : IDisposable
   {
      private static readonly Logger logger = LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Ready-made header sets for the headers argument of InitiateRequest; GetServerGuid passes
      /// the XML one.
      /// </summary>
      protected static readonly Dictionary<string, string> xmlAcceptHeader = new Dictionary<string, string>()
      {
        { "Accept", "text/xml" }
      };
      protected static readonly Dictionary<string, string> jsonAcceptHeader = new Dictionary<string, string>()
      {
        { "Accept", "application/json" }
      };

      private readonly string baseUrl;
      private readonly bool useSsl;

      /// <summary>
      /// Kept across calls while KeepAlive holds and ConnectionIsAlive says the socket is still
      /// open.
      /// </summary>
      private TcpClient connection;
      private X509Certificate2 peerCertificate;
      /// <summary>
      /// Created on first use by GetSession and cached. It is dropped and rebuilt once if a session
      /// request fails.
      /// </summary>
      private ICommonServerService sessionsProxy;

      #region Public Methods

      /// <summary>
      /// Creates a common base class for creating web connections a server using user credentials
      /// </summary>
      /// <param name="baseUrl"></param>
      /// <param name="hostName"></param>
      /// <param name="port"></param>
      /// <param name="userName"></param>
      /// <param name="password"></param>
      /// <param name="useSsl"></param>
      public BaseProxy(string baseUrl, string hostName, int port, string userName, string password, bool useSsl)
      {
         this.baseUrl = baseUrl;
         HostName = hostName;
         Port = port;
         UserName = userName;
         Password = password;
         // TLS is forced whenever the global IntraPlatformSslOnly setting is on, even if the
         // caller passed false.
         this.useSsl = (useSsl || (Globals.BaseSettings != null && Globals.BaseSettings.IntraPlatformSslOnly));
         KeepAlive = true;
         // Seconds; InitiateRequest waits this long for the TCP connect.
         ConnectTimeout = 30;
      }

      /// <summary>
      /// Creates a common base class for creating web connections a server using a session token
      /// </summary>
      /// <param name="baseUrl"></param>
      /// <param name="hostName"></param>
      /// <param name="port"></param>
      /// <param name="session"></param>
      /// <param name="useSsl"></param>
      public BaseProxy(string baseUrl, string hostName, int port, string session, bool useSsl)
      {
         this.baseUrl = baseUrl;
         HostName = hostName;
         Port = port;
         Session = session;
         this.useSsl = (useSsl || (Globals.BaseSettings != null && Globals.BaseSettings.IntraPlatformSslOnly));
         KeepAlive = true;
         ConnectTimeout = 30;
      }

      private string HostName { get; set; }

      private int Port { get; set; }

      /// <summary>
      /// Set by SetContentType or Serialize. InitiateRequest never clears it, so it stays on every
      /// later request.
      /// </summary>
      private string contentType { get; set; }

      private string UserName { get; set; }

      private string Password { get; set; }

      private string Session { get; set; }

      public bool KeepAlive { get; set; }

      public string Accept { get; set; }

      public int ConnectTimeout { get; set; }

      public bool UseSsl
      {
         get
         {
            return useSsl;
         }
      }

      public Stream NetworkStream { get; set; }

      public X509Certificate2 PeerCertificate
      {
         get
         {
            return peerCertificate;
         }
      }

      /// <summary>
      /// Body waiting to be sent. InitiateRequest clears it after copying it to the socket, and
      /// also on failure.
      /// </summary>
      private Stream contentStream { get; set; }

      /// <summary>
      /// Errors from closing the socket are swallowed, so disposal continues to the session proxy.
      /// </summary>
      public void Dispose()
      {
         BaseProxy.logger.Trace("Disposing BaseProxy");
         if (connection != null)
         {
            try
            {
               BaseProxy.logger.Trace("Closing connetion and setting stream null");
               connection.Close();
               connection = null;
               NetworkStream = null;
            }
            catch (Exception)
            {
            }
         }

         if (sessionsProxy != null)
         {
            BaseProxy.logger.Trace("Disposing sessionsProxy");
            sessionsProxy.Dispose();
            sessionsProxy = null;
         }
      }

      /// <summary>
      /// Asks the remote server for a new session on each call, authenticating the session proxy
      /// with UserName and Password.
      /// </summary>
      private string GetSession()
      {
         if (sessionsProxy == null)
         {
            BaseProxy.logger.Trace("Creating sessionsProxy");
            sessionsProxy = SPProxyFactory.Instance.GetProxy<ICommonServerService>(HostName, Port, UserName, Password);
         }

         var session = sessionsProxy.CreateSession(null);
         BaseProxy.logger.Trace("Got one time session from {0}:{1}", HostName, Port);
         return session;
      }

      public void SetSession(string session)
      {
         Session = session;
      }

      /// <summary>
      /// Sets the content type of the web connection to the given type string.
      /// </summary>
      /// <param name="contentType"></param>
      public void SetContentType(string contentType)
      {
         this.contentType = contentType;
      }

      /// <summary>
      /// Maps filtering to hideTelemetry and processing to requestMode, with no extra parameters.
      /// </summary>
      public SPHttpPendingRequest InitiateRequest(HttpMethod httpMethod, string relativePath, IEnumerable<KeyValuePair<string, string>> headers = null, bool filtering = false, SPHttpRequestMode processing = SPHttpRequestMode.Bounded, Stream data = null)
      {
         return InitiateRequest(httpMethod.ToString(), relativePath, null, headers, data, filtering, processing);
      }

      /// <summary>
      /// outStream, mode and verboseDependencies are alternative spellings. They are folded into
      /// body, requestMode and hideTelemetry below.
      /// </summary>
      public SPHttpPendingRequest InitiateRequest(string httpMethod, string relativePath, string extraParams = null, IEnumerable<KeyValuePair<string, string>> headers = null, Stream body = null, bool hideTelemetry = false, SPHttpRequestMode requestMode = SPHttpRequestMode.Bounded,
         IDictionary<string, string> queryArgs = null, bool verboseDependencies = false, Stream outStream = null, SPHttpRequestMode? mode = null)
      {
         string method = httpMethod;
         if (queryArgs != null && queryArgs.Count > 0)
         {
            // Keys and values are URL-encoded; for example, {"q": "a b"} becomes "q=a+b".
            string query = string.Join("&", queryArgs.Select(arg => WebUtility.UrlEncode(arg.Key) + "=" + WebUtility.UrlEncode(arg.Value)));
            // The separator depends on whether extraParams, or relativePath when extraParams is
            // null, already has a query. For relativePath "items?x=1", extraParams becomes
            // "&q=a+b"; for "items" it becomes "?q=a+b".
            extraParams += ((extraParams ?? relativePath).Contains("?") ? "&" : "?") + query;
         }
         hideTelemetry |= verboseDependencies;
         body = body ?? outStream;
         requestMode = mode ?? requestMode;
         Stopwatch stopwatch = Stopwatch.StartNew();
         string ipPort = HostName.ToIpPort(Port);
         string protocol = useSsl ? "https" : "http";
         string url = protocol + "://" + ipPort + baseUrl + relativePath + extraParams;
         BaseProxy.logger.Trace("Initiating {0} {1}", method, url);

         // A body given here replaces one queued by Serialize. Without it, the queued stream is
         // sent.
         if (body != null)
         {
            contentStream = body;
         }
         // Recorded before the body is consumed. Only bodiless requests get redirect following,
         // because a sent stream cannot be replayed.
         bool withoutBody = contentStream == null;

         var builder = new StringBuilder(512);
         string statusLine = method + " " + baseUrl + relativePath + extraParams + " HTTP/1.1";
         // Rejected before any telemetry or connection work starts.
         if (statusLine.Length > Renvinex.Utilities.Streams.Extensions.MaxHttpHeaderLineLength)
         {
            throw new Exception("HTTP request too long");
         }

         IOperationHolder<DependencyTelemetry> operationHolder = null;
         DependencyTelemetry dependency = null;
         try
         {
            if (!hideTelemetry)
            {
               string path = Uri.IsWellFormedUriString(url, UriKind.Absolute) ? new Uri(url).AbsolutePath : baseUrl + relativePath;
               dependency = new DependencyTelemetry
               {
                  Type = "Http",
                  Name = method + " " + path,
                  Target = protocol + "://" + ipPort,
                  Data = url
               };
               // The operation holder goes to the pending request. If sending fails, it is
               // disposed below.
               operationHolder = new TelemetryClient(SPService.TelemetryConfiguration).StartOperation(dependency);
            }

            //Host, Accept & Content-Length are special, so don't use AppendHeader
            builder.AppendLine(statusLine);
            builder.AppendLine(string.Format("User-Agent: {0}/{1} (Garmevan;Examplesoft)", ServerStatus.Instance.ServerName, Globals.Version));
            builder.Append("Host: ");
            builder.AppendLine(ipPort);

            // Over TLS, Basic auth is used when UserName is set, otherwise a Session header if one
            // is set, otherwise no credentials. Over plain HTTP, a Session header is always sent.
            if (useSsl)
            {
               if (!UserName.IsNullOrEmpty())
               {
                  string userPass = UserName + ":" + Password;
                  builder.Append("Authorization: Basic ");
                  // For example, user "a" and password "b" give "a:b" encoded as UTF-8 and then
                  // base64.
                  builder.AppendLine(userPass.ToUtf8().ToBase64(Base64FormattingOptions.None));
               }
               else if (!Session.IsNullOrEmpty())
               {
                  builder.Append("Session: ");
                  builder.AppendLine(Session);
               }
            }
            else
            {
               // A fetched session is not stored in Session. While Session stays empty, each
               // plain-HTTP request fetches a new one.
               var session = Session;
               if (session.IsNullOrEmpty())
               {
                  try
                  {
                     BaseProxy.logger.Trace("Getting Session from remote server over secure channel");
                     session = GetSession();
                  }
                  catch (Exception ex)
                  {
                     //Retry in case remote server recycled and session proxy is cached
                     BaseProxy.logger.Trace(ex, "Resetting session proxy; Will retry GetSession from remote server over secure channel ({0})", ex.Message);
                     // One retry with a fresh proxy. A second failure reaches the outer catch.
                     sessionsProxy = null;
                     session = GetSession();
                  }
               }
               else
               {
                  BaseProxy.logger.Trace("Using existing Session");
               }

               if (dependency != null)
                  dependency.Context.Session.Id = session;

               builder.Append("Session: ");
               builder.AppendLine(session);
            }

            if (KeepAlive)
            {
               builder.AppendLine("Connection: Keep-Alive");
            }
            else
            {
               builder.AppendLine("Connection: Close");
            }

            if (!Accept.IsNullOrEmpty())
            {
               builder.Append("Accept: ");
               builder.AppendLine(Accept);
            }

            if (contentStream != null)
            {
               // Non-seekable or empty bodies are sent without a Content-Length header.
               if (contentStream.CanSeek && contentStream.Length > 0)
               {
                  builder.Append("Content-Length: ");
                  builder.AppendLine(contentStream.Length.ToInvariantString());
               }

               // Applies only when no content type is set. An explicit content type is written
               // after the custom headers instead.
               if (contentType.IsNullOrEmpty())
               {
                  builder.AppendLine("Content-Type: application/octet-stream");
               }
            }

            bool hasIdleTimeout = false;
            if (headers != null)
            {
               foreach (var header in headers)
               {
                  // The match is exact and case-sensitive. A caller's IdleTimeout header stops the
                  // default one from being added when a new connection is opened.
                  if (header.Key.Equals("IdleTimeout"))
                  {
                     hasIdleTimeout = true;
                  }

                  builder.AppendLine(header.Key + ": " + header.Value);
               }
            }

            if (!contentType.IsNullOrEmpty())
            {
               builder.Append("Content-Type: ");
               builder.AppendLine(contentType);
            }

            builder.Append("Request-Mode: ");
            builder.AppendLine(requestMode.ToString());

            // The Request-Id comes from the dependency, or else from the ambient Activity.
            // Correlation headers from the incoming request are copied only when a Request-Id
            // exists.
            string requestId = dependency?.Id ?? System.Diagnostics.Activity.Current?.Id;
            if (!string.IsNullOrEmpty(requestId))
            {
               builder.Append("Request-Id: ");
               builder.AppendLine(requestId);
               var request = Globals.ExistingCallContext?.Request;
               if (request != null)
               {
                  if (request.RequestHeaders.TryGetValue("Correlation-Context", out var correlationContext))
                  {
                     builder.Append("Correlation-Context: ");
                     builder.AppendLine(correlationContext);
                  }
                  if (request.RequestHeaders.TryGetValue("Request-Context", out var requestContext))
                  {
                     builder.Append("Request-Context: ");
                     builder.AppendLine(requestContext);
                  }
               }
            }

            // A new connection is opened when there is no stream, when keep-alive is off, or when
            // the peer appears to have closed the socket.
            if (NetworkStream == null || !KeepAlive || !ConnectionIsAlive())
            {
               //Open TCP connection
               if (connection != null)
               {
                  BaseProxy.logger.Trace("Closing previous TCP connection");
                  // The old socket is closed before the field is replaced.
                  connection.Close();
               }

               var settings = Globals.BaseSettings;
               // Added only on new connections, and set to the send timeout value.
               if (!hasIdleTimeout)
               {
                  builder.Append("IdleTimeout: ");
                  builder.AppendLine(settings.IntraPlatformSendTimeout.ToInvariantString());
               }

               // IPv4 only. Receive and send timeouts and the Nagle setting come from the global
               // settings.
               connection = new TcpClient(AddressFamily.InterNetwork)
               {
                  ReceiveTimeout = settings.IntraPlatformReceiveTimeout,
                  SendTimeout = settings.IntraPlatformSendTimeout,
                  NoDelay = !settings.SocketNagleEnabled
               };

               Stopwatch connectWatch = Stopwatch.StartNew();
               IAsyncResult result = connection.BeginConnect(HostName, Port, null, null);
               WaitHandle success = result.AsyncWaitHandle;
               try
               {
                  // With the default of 30, the wait is 30 seconds. On timeout the socket is
                  // closed and TimeoutException reaches the outer catch.
                  if (!success.WaitOne(TimeSpan.FromSeconds(ConnectTimeout), false))
                  {
                     connection.Close();
                     connectWatch.Stop();
                     throw new TimeoutException();
                  }

                  // EndConnect rethrows any connect error.
                  connection.EndConnect(result);
               }
               finally
               {
                  // ConnectDuration is recorded even when the connect fails.
                  if (dependency != null)
                  {
                     dependency.Metrics["ConnectDuration"] = connectWatch.Elapsed.TotalMilliseconds;
                  }
               }

               NetworkStream = connection.GetStream();
               // The counting wrapper sits beneath any SslStream added below, so it sees the bytes
               // as they cross the socket.
               NetworkStream = SPCommsManager.GetTrafficCountingStream(NetworkStream, HostName, "Internal");

               if (useSsl)
               {
                  BaseProxy.logger.Trace("Performing SSL handshake with {0}:{1}", HostName, Port);
                  connectWatch.Restart();
                  RemoteCertificateValidationCallback callback = ServerCertificateHelper.OnServerCertificateValidation;
                  // With leaveInnerStreamOpen false, disposing the SslStream also disposes the
                  // counting stream under it.
                  var sslStream = new SslStream(NetworkStream, false, callback, null);
                  sslStream.AuthenticateAsClient(HostName);
                  if (dependency != null)
                  {
                     dependency.Metrics["HandshakeDuration"] = connectWatch.Elapsed.TotalMilliseconds;
                  }

                  if (sslStream.RemoteCertificate != null)
                  {
                     // Updated only when a TLS connection is opened. Requests that reuse a
                     // connection keep the earlier certificate.
                     peerCertificate = new X509Certificate2(sslStream.RemoteCertificate);
                  }

                  NetworkStream = sslStream;
               }
            }

            // The empty line ends the header block.
            builder.AppendLine();
            var requestHeader = builder.ToString();
            NetworkStream.Write(requestHeader.ToUtf8());
            // For unbounded requests the header is flushed, and the telemetry duration covers only
            // the time taken to send it.
            if (requestMode == SPHttpRequestMode.Unbounded)
            {
               if (dependency != null)
               {
                  NetworkStream.Flush();

                  //Set the duration to the time to sending the request header
                  //Response content is sent separately on another thead...
                  dependency.Properties["DurationOverride"] = stopwatch.Elapsed.ToString();
               }
            }

            if (contentStream != null)
            {
               // A seekable stream is rewound because the Content-Length check or Serialize may
               // have moved its position. It is then cleared so the next request does not send it
               // again.
               if (contentStream.CanSeek)
               {
                  contentStream.Position = 0;
               }
               contentStream.CopyTo(NetworkStream);
               contentStream = null;
            }
            BaseProxy.logger.Trace("Sent {0} {1}", method, url);
         }
         catch (Exception ex)
         {
            if (dependency != null)
            {
               dependency.Success = false;
            }

            operationHolder?.Dispose();

            // Nulling NetworkStream makes the next call open a new connection. The old socket is
            // closed there.
            contentStream = null;
            NetworkStream = null;

            string message = "Could not connect to {0}:{1}/{2} ({3}: {4})".FormatWith(HostName, Port, relativePath, ex.GetType(), ex.Message);
            // The private message field is overwritten so the rethrown exception names the host,
            // port and path while `throw` keeps its stack trace. If the field is not found, the
            // original message stays.
            FieldInfo field = typeof(Exception).GetField("_message", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
               field.SetValue(ex, message);
            }

            throw;
         }

         // The pending request reads from NetworkStream, while the proxy keeps ownership of the
         // socket.
         var pendingRequest = new SPHttpPendingRequest(operationHolder, NetworkStream, HostName, Port, baseUrl + relativePath);
         if (withoutBody)
         {
            // The closure captures this request's URL, method, headers and mode so that a redirect
            // can be replayed.
            pendingRequest.Redirect = location => RedirectRequest(url, location, method, headers, hideTelemetry, requestMode);
         }

         return pendingRequest;
      }

      /// <summary>
      /// Sends the request again to a redirect's location when it lies on the same server under this proxy's
      /// base URL; null otherwise.
      /// </summary>
      private SPHttpPendingRequest RedirectRequest(string url, string location, string method, IEnumerable<KeyValuePair<string, string>> headers, bool hideTelemetry, SPHttpRequestMode requestMode)
      {
         if (!Uri.TryCreate(url, UriKind.Absolute, out Uri requestUri) || !Uri.TryCreate(requestUri, location, out Uri target)
             || target.Authority != requestUri.Authority || !target.PathAndQuery.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase))
         {
            return null;
         }

         BaseProxy.logger.Trace("Following redirect of {0} {1} to {2}", method, url, target);
         // The replayed request has no body and no extra parameters.
         return InitiateRequest(method, target.PathAndQuery.Substring(baseUrl.Length), null, headers, null, hideTelemetry, requestMode);
      }

      /// <summary>
      /// A zero-microsecond-scale probe; Poll waits 100 microseconds.
      /// </summary>
      private bool ConnectionIsAlive()
      {
         if (connection == null || !connection.Connected)
         {
            return false;
         }

         //Part 1 - Pending close packet
         if (connection.Client.Poll(100, SelectMode.SelectRead) && connection.Client.Available == 0)
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Walks the chain of WrapperStreams. If any of them will return zero on its next read, it
      /// returns null without reading the response.
      /// </summary>
      protected SPHttpResult GetResponseIfNotCancelled(Stream sourceStream, SPHttpPendingRequest pendingRequest)
      {
         //Don't read the response if the WrapperStream has been cancelled or timed out
         //i.e. Everything will have been aborted by the stream wrapper...
         //Ideally, we wouldn't have to walk the chain - Perhaps ReadAsXmlAsync etc. could just do nothing...
         var ws = sourceStream as WrapperStream;
         bool cancelled = false;
         while (ws != null)
         {
            if (ws.ReturnZeroOnNextRead)
            {
               cancelled = true;
               break;
            }
            ws = ws.InnerStream as WrapperStream;
         }

         return cancelled ? null : pendingRequest.GetResponse();
      }

      #endregion

      #region Protected Methods

      /// <summary>
      /// Generates a content stream and uses it populate the connection
      /// </summary>
      /// <param name="value"></param>
      /// <typeparam name="T"></typeparam>
      protected void Serialize<T>(T value)
      {
         // Queues the value as a DataContract XML body and sets the content type. Both take effect
         // on the next InitiateRequest.
         contentStream = new MemoryStream();
         var serializer = new DataContractSerializer(typeof(T));
         serializer.WriteObject(contentStream, value);
         contentStream.Position = 0;
         contentType = "text/xml; encoding=UTF-8";
      }

      #endregion

      #region GetResponse

      /// <summary>
      /// Gets the storage platform version from the fed server address
      /// </summary>
      /// <returns></returns>
      public Version GetServerVersion()
      {
         // Returns null for any status other than 200.
         using (var request = InitiateRequest("GET", "version"))
         {
            var response = request.GetResponse();
            if (response.StatusCode == HttpStatusCode.OK)
            {
               return response.Deserialize<Version>();
            }
            return null;
         }
      }

      /// <summary>
      /// Gets the server's Guid from the fed server address
      /// </summary>
      /// <returns></returns>
      public string GetServerGuid()
      {
         // Deserializes without checking the status code.
         using (var request = InitiateRequest("GET", "guid", null, xmlAcceptHeader))
         {
            var response = request.GetResponse();
            return response.Deserialize<string>();
         }
      }

      /// <summary>
      /// Populates the known response types
      /// </summary>
      /// <param name="response"></param>
      /// <returns></returns>
      protected ServerResponse GetServerResponse(SPHttpResult response)
      {
         // A missing response becomes a synthesized 500.
         if (response == null)
         {
            return GetServerResponse(500, "No response received from server", (string)null);
         }
         // No content or no stream yields a null response string. Otherwise exactly ContentLength
         // bytes are read and decoded as UTF-8.
         if ((response.ContentLength == 0) || (response.ResponseStream == null))
         {
            return GetServerResponse((int)response.StatusCode, response.StatusDescription, (string)null);
         }
         return GetServerResponse((int)response.StatusCode, response.StatusDescription, response.ResponseStream.ReadBytes((int)response.ContentLength).FromUtf8());
      }

      /// <summary>
      /// Populates the known response types
      /// </summary>
      /// <param name="statusCode"></param>
      /// <param name="statusDescription"></param>
      /// <param name="responseStream"></param>
      /// <returns></returns>
      protected ServerResponse GetServerResponse(int statusCode, string statusDescription, Stream responseStream)
      {
         // Reads the whole stream and trims it. A null stream gives a null string.
         return GetServerResponse(statusCode, statusDescription, responseStream?.ReadToEndAsString().Trim());
      }

      /// <summary>
      /// Populates the known response types
      /// </summary>
      /// <param name="statusCode"></param>
      /// <param name="statusDescription"></param>
      /// <param name="responseString"></param>
      /// <returns></returns>
      protected ServerResponse GetServerResponse(int statusCode, string statusDescription, string responseString)
      {
         // Address is the host and port this proxy targets, not the URL of the request.
         return new ServerResponse { Address = HostName.ToIpPort(Port), StatusCode = statusCode, StatusDescription = statusDescription, ResponseAsString = responseString};
      }
      #endregion
   }
}
