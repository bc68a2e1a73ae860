/*
 * Runs the account server's network front end on top of SPCommsManager. The constructor registers
 * the authenticators. The startup overrides add report-port listeners, URL aliases, REST route
 * handlers, OData models and MVC parts, and each calls the base version first. Incoming HTTP
 * requests are sent to report generation, the web API, redirects for client, JRE and brand
 * updates, or proxying to storage servers and clients, where the Host-Client and Host-SS headers
 * pick the target. Services come from ServiceProvider each time they are needed. Limits, ports and
 * paths are read from ASGlobals.Settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.api.system;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Extensions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.Authenticators;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.ReportServer;
using Garmevan.StoragePlatform.AccountServerProtocol.Api;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Account;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Client;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Data;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Deploy;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Group;
using Garmevan.StoragePlatform.AccountServerProtocol.Api.Logs;
using Garmevan.StoragePlatform.AccountServerProtocol.Rpc;
using Garmevan.StoragePlatform.AccountServerProtocol.Swashbuckle;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using SubSonic;
using Swashbuckle.AspNetCore.SwaggerGen;
using Formatting = Renvinex.Utilities.Strings.Formatting;

namespace Garmevan.StoragePlatform.AccountServerProtocol
{
	/// <summary>
	/// Overrides hooks of SPCommsManager. Each override either extends the base step or falls back
	/// to it when the account-server case does not apply.
	/// </summary>
	public class ASCommsManager : SPCommsManager
	{
		/// <summary>
		/// This class's own logger. Some methods log through the inherited Logger property instead,
		/// so messages can appear under two logger names.
		/// </summary>
		private static readonly Logger _asLogger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// The base constructor runs before these registrations. ASAdminAuthentication is
		/// registered under two keys. Later code uses ClientAuthenticator, SPAuthenticator and
		/// ASTokenAuthenticator members, whose names match three of these keys.
		/// </summary>
		public ASCommsManager(IServiceProvider serviceProvider, IAuthenticators authenticators)
			: base(serviceProvider)
		{
			authenticators.Register<ASUserAuthentication>("SPAuthenticator");
			authenticators.Register<ASTokenAuthentication>("ASTokenAuthenticator");
			authenticators.Register<ASAdminAuthentication>("SPAdminAuthenticator");
			authenticators.Register<ASAdminAuthentication>("MirrorAuthenticator");
			authenticators.Register<RSUserAuthentication>("RSAuthenticator");
			authenticators.Register<BackupClientAuthentication>("ClientAuthenticator");
			authenticators.Register<AccountAuthentication>("AccountAuthenticator");
			authenticators.Register<ASLogsAuthentication>("SPLogAuthenticator");
		}
		
		/// <summary>
		/// These getters resolve a service on every call and cache nothing. For IASManager a Lazy
		/// wrapper is resolved and its Value is taken on first use.
		/// </summary>
		private IASManager GetASManager()
		{
			return ServiceProvider.GetRequiredService<Lazy<IASManager>>().Value;
		}
		private IGroupManager GetGroupManager()
		{
			return ServiceProvider.GetRequiredService<IGroupManager>();
		}
		private ILegacyMapper GetLegacyMapper()
		{
			return ServiceProvider.GetRequiredService<ILegacyMapper>();
		}
		private IDBManager GetDBManager()
		{
			return ServiceProvider.GetRequiredService<IDBManager>();
		}
		private IUpdateManagerGen1 GetUpdateManagerGen1()
		{
			return ServiceProvider.GetRequiredService<IUpdateManagerGen1>();
		}
		private IUpdateChecker GetUpdateChecker()
		{
			return ServiceProvider.GetRequiredService<IUpdateChecker>();
		}
		private IASServersHelper GetServersHelper()
		{
			return ServiceProvider.GetRequiredService<IASServersHelper>();
		}

		/// <summary>
		/// Returns false at once if the base listeners fail. Failing to start an extra report
		/// listener only logs a warning, and the method still returns true.
		/// </summary>
		protected override bool StartListeners()
		{
			var baseResult = base.StartListeners();
			if (!baseResult)
			{
				return false;
			}
			
			// HTTP clients can make requests using any HTTPS port
			var settings = ASGlobals.Settings;
			if (settings.PublicPort != settings.ReportServerUri.Port)
			{
				// Assigns a new list, so only the report listeners started here end up in
				// TcpListeners.
				TcpListeners = new List<TcpListener>(SslListeners.Count);
				foreach (var listener in SslListeners)
				{
					// Gets the bare IP by removing the port from the endpoint's text form, then
					// binds the same address on the report port.
					var ipAddress = IPAddress.Parse(listener.LocalEndpoint.ToString().RemovePortNumber());
					var httpListener = new TcpListener(ipAddress, settings.ReportServerUri.Port);
					var listenerStarted = StartListener(httpListener);
					if (listenerStarted)
					{
						TcpListeners.Add(httpListener);
					}
					else
					{
						_asLogger.Warn(Properties.Resources.Could_not_start_reports_HTTP_service_on_address_x, ipAddress, settings.ReportServerUri.Port);
					}
				}
				// For an https report URI, the new listeners move to SslListeners and TcpListeners
				// is emptied, so the report port is served with TLS. For an http URI they stay
				// plain.
				if (settings.ReportServerUri.Scheme == "https" && TcpListeners.Count > 0)
				{
					foreach (var listener in TcpListeners)
					{
						SslListeners.Add(listener);
					}
					TcpListeners = new List<TcpListener>(0);
				}
			}
			return true;
		}

		/// <summary>
		/// The aliases are added after the base ones, so a base alias with the same key is
		/// overwritten.
		/// </summary>
		protected override void RegisterUrlAliases()
		{
			base.RegisterUrlAliases();
			Globals.UrlAlias["/wl"] = "/WebLaunch.htm";
			Globals.UrlAlias["/mu"] = "/report/SPVersionReport";
			GetUpdateChecker().RegisterDefaultConsoleInstallerUrl();
		}

		/// <summary>
		/// Maps URL prefixes to handler types after the base registrations.
		/// </summary>
		protected override void RegisterHostServices()
		{
			_asLogger.Info(Properties.Resources.Starting_host_services);
			base.RegisterHostServices();

			var httpRouteHandler = ServiceProvider.GetRequiredService<IHttpRouteHandler>();
			httpRouteHandler.Register<ASSystemApiServiceHandler>("/api/system");
			httpRouteHandler.Register<LogSessionApiServiceHandler>("/api/logs");
			httpRouteHandler.Register<ASActivityApiServiceHandler>("/api/activity");
			httpRouteHandler.Register<ASClientApiServiceHandler>("/api/client");
			httpRouteHandler.Register<ASDataApiServiceHandler>("/api/data");
			httpRouteHandler.Register<ASDeployApiServiceHandler>("/api/deploy");
			httpRouteHandler.Register<ASAccountApiServiceHandler>("/api/account");
			httpRouteHandler.Register<ASGroupLimitApiServiceHandler>("/api/groups");
			
			httpRouteHandler.Register<Sys.Server.AccountServerServiceHandler>("/sys/server");
			httpRouteHandler.Register<Sys.Accounts.ASAccountServiceHandler>("/sys/accounts");
			httpRouteHandler.Register<Common.Api.Agents.SPAgentsApiServiceHandler>("/api/agents");

			httpRouteHandler.Register<ASSessionsApiServiceHandler>("/api/sessions");
			httpRouteHandler.Register<Api.WebApps.WebAppsApiServiceHandler>("/api/webapps");
		}

		protected override Common.Web.WebApiExceptionHandler GetExceptionHandler()
		{
			return new ASWebApiExceptionHandler();
		}

		/// <summary>
		/// Adds the account server services and OData. Then it registers one global filter provider
		/// whose EnableQuery attribute uses the configured ODataPageSize, so OData query results
		/// are paged to that size.
		/// </summary>
		protected override void ConfigureAdditionalServices(IServiceCollection services)
		{
			ASCommsManagerServicesExtensions.AddAccountServerServices(services);
			services.AddOData();
			services.AddSingleton(typeof(IFilterProvider), new QueryFilterProvider(new EnableQueryAttribute() {PageSize = ASGlobals.Settings.ODataPageSize}));
		}

		protected override void ConfigureSwagger(SwaggerGenOptions c, string baseDirectory)
		{
			// Adds the XML documentation file from the base directory so Swagger shows the
			// controllers' doc comments.
			c.IncludeXmlComments(Path.Combine(baseDirectory, "AccountServerProtocol.xml"));
			c.OperationFilter<DeltaOperationFilter>();
			c.OperationFilter<AuthorizationHeaderFilter>();
		}

		protected override void AddCustomRoutes(IRouteBuilder routes)
		{
			// Dependency injection must be enabled on the route builder before
			// MapODataServiceRoute is called below.
			routes.EnableDependencyInjection();

			var odataAgentModelBuilder = new ODataConventionModelBuilder();
			// Allows $count, $filter, $orderby, $expand and $select on the routes. MaxTop(null)
			// sets no upper limit on $top.
			routes.Count().Filter().OrderBy().Expand().Select().MaxTop(null);
			odataAgentModelBuilder.Namespace = "Garmevan.StoragePlatform.AccountServer.Models";

			// Features is exposed twice, as both Features and Plugins.
			odataAgentModelBuilder.EntitySet<BackupGroupView>("Groups");
			odataAgentModelBuilder.EntitySet<BackupAccountView>("Accounts");
			odataAgentModelBuilder.EntitySet<StorageServerView>("StorageServers");
			odataAgentModelBuilder.EntitySet<BackupServers>("MirrorServers");
			odataAgentModelBuilder.EntitySet<TracePerformance>("Performance");
			odataAgentModelBuilder.EntitySet<StorageServerTrace>("ServerTrace");
			odataAgentModelBuilder.EntitySet<Backups>("Backups");
			odataAgentModelBuilder.EntitySet<Restores>("Restores");
			odataAgentModelBuilder.EntitySet<Rollups>("Rollups");
			odataAgentModelBuilder.EntitySet<BackupAccountMirrors>("AccountMirrors");
			odataAgentModelBuilder.EntitySet<StorageServerMirrors>("ServerMirrors");
			odataAgentModelBuilder.EntitySet<BackupAccountFields>("ExtraFields");
			odataAgentModelBuilder.EntitySet<BackupAccountPlugins>("AccountPlugins");
			odataAgentModelBuilder.EntitySet<Analysis>("Analysis");
			odataAgentModelBuilder.EntitySet<AnalysisInfos>("AnalysisDetails");
			odataAgentModelBuilder.EntitySet<AnalysisFeatures>("AnalysisFeatures");
			odataAgentModelBuilder.EntitySet<AuditBackupGroups>("GroupAudits");
			odataAgentModelBuilder.EntitySet<AuditBackupAccounts>("AccountAudits");
			odataAgentModelBuilder.EntitySet<Features>("Features");
			odataAgentModelBuilder.EntitySet<Features>("Plugins");
			odataAgentModelBuilder.EntitySet<ServerTypes>("ServerTypes");
			// Backups and Restores need composite keys, AccountId with BackupTime and AccountId
			// with LogDateTime, which are set when the model is built.
			odataAgentModelBuilder.OnModelCreating = builder => {
			                                                    										builder.EntityType<Backups>()
			                                                    										       .HasKey(p => new { p.AccountId, p.BackupTime });
			                                                    										builder.EntityType<Restores>()
			                                                    										       .HasKey(p => new { p.AccountId, p.LogDateTime });
			                                                    									};

			// The agent model is served under api/odata.
			routes.MapODataServiceRoute("oData", "api/odata", odataAgentModelBuilder.GetEdmModel());

			// A second, separate builder with the same entity sets, served under api/client/odata.
			// It does not set the Namespace that the first builder sets. Any set or key change
			// must be made in both builders.
			var odataClientModelBuilder = new ODataConventionModelBuilder();
			odataClientModelBuilder.EntitySet<BackupGroupView>("Groups");
			odataClientModelBuilder.EntitySet<BackupAccountView>("Accounts");
			odataClientModelBuilder.EntitySet<StorageServerView>("StorageServers");
			odataClientModelBuilder.EntitySet<BackupServers>("MirrorServers");
			odataClientModelBuilder.EntitySet<TracePerformance>("Performance");
			odataClientModelBuilder.EntitySet<StorageServerTrace>("ServerTrace");
			odataClientModelBuilder.EntitySet<Backups>("Backups");
			odataClientModelBuilder.EntitySet<Restores>("Restores");
			odataClientModelBuilder.EntitySet<Rollups>("Rollups");
			odataClientModelBuilder.EntitySet<BackupAccountMirrors>("AccountMirrors");
			odataClientModelBuilder.EntitySet<StorageServerMirrors>("ServerMirrors");
			odataClientModelBuilder.EntitySet<BackupAccountFields>("ExtraFields");
			odataClientModelBuilder.EntitySet<BackupAccountPlugins>("AccountPlugins");
			odataClientModelBuilder.EntitySet<Analysis>("Analysis");
			odataClientModelBuilder.EntitySet<AnalysisInfos>("AnalysisDetails");
			odataClientModelBuilder.EntitySet<AnalysisFeatures>("AnalysisFeatures");
			odataClientModelBuilder.EntitySet<AuditBackupGroups>("GroupAudits");
			odataClientModelBuilder.EntitySet<AuditBackupAccounts>("AccountAudits");
			odataClientModelBuilder.EntitySet<Features>("Features");
			odataClientModelBuilder.EntitySet<Features>("Plugins");
			odataClientModelBuilder.EntitySet<ServerTypes>("ServerTypes");
			odataClientModelBuilder.OnModelCreating = builder => {
			                                                   										builder.EntityType<Backups>()
			                                                   										       .HasKey(p => new { p.AccountId, p.BackupTime });
			                                                   										builder.EntityType<Restores>()
			                                                   										       .HasKey(p => new { p.AccountId, p.LogDateTime });
			                                                   									};
			routes.MapODataServiceRoute("oDataAgent", "api/client/odata", odataClientModelBuilder.GetEdmModel());
		}
		protected override void ConfigureApplicationParts(IMvcBuilder builder)
		{
			// Adds this assembly as an MVC application part so its controllers are found.
			builder.AddApplicationPart(Assembly.GetExecutingAssembly());
		}

		/// <summary>
		/// Hands binary-protocol requests, with their version byte and raw stream, to the resolved
		/// IBinaryRequestHelper.
		/// </summary>
		protected override void BinaryRequest(byte protocolVersion, CallContext callContext, Stream dataStream)
		{
			var helper = ServiceProvider.GetRequiredService<IBinaryRequestHelper>();
			helper.Process(protocolVersion, callContext, dataStream);
		}

		/// <summary>
		/// Checks in this order: report paths, then the /api/web and /api/web2 base paths, then the
		/// /admin/ guard, then the base handler. Non-admins and non-group-admins get 403 for any
		/// /admin/ path.
		/// </summary>
		protected override void HandleHttpRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			if (IsReportRequest(httpRequest.PathLowerCase))
			{
				// A report request with no session id, or with a Type1 session, gets a new Type9
				// session. It copies the request credentials and the current session's tokens and
				// lasts ten minutes. Its id is set as the Session cookie so later report requests
				// reuse it.
				if (string.IsNullOrEmpty(httpRequest.SessionId) || callContext.Session?.SessionType == HttpSessionType.Type1)
				{
					var onceOffSession = new SPHttpSession
					                     {
						                     Id = Guid.NewGuid(),
						                     UserName = httpRequest.UserName,
						                     Password = httpRequest.Password,
						                     Expire = DateTime.UtcNow.AddMinutes(10),
						                     SessionType = HttpSessionType.Type9,
						                     SessionTtl = TimeSpan.FromMinutes(10),
						                     BearerToken = callContext.Session?.BearerToken,
						                     ImsTokensJson = callContext.Session?.ImsTokensJson,
						                     TenantId = callContext.Session?.TenantId,
					                     };
					GetSessionManager().AddSession(onceOffSession, false);
					httpResponse.Cookie = "Session=" + WebUtility.UrlEncode(onceOffSession.Id.ToString());
				}
				// A Session query parameter causes a redirect back to the same path. The Session
				// and UserName parameters are dropped and the others are re-encoded. Example:
				// /report/X?Session=a&From=1 gives /report/X?From=1. With only Session present,
				// "/report/X?" is trimmed to /report/X. The report is generated only on a request
				// without Session.
				if (httpRequest.QueryParams.ContainsKey("Session"))
				{
					httpResponse.RedirectLocation = httpRequest.Path;
					if (httpRequest.QueryParams.Count > 0)
					{
						httpResponse.RedirectLocation += "?";
						foreach (var input in httpRequest.QueryParams)
						{
							// Key matching is case-sensitive, so a parameter spelled "session" is
							// kept in the redirect.
							if (!input.Key.Equals("UserName") && !input.Key.Equals("Session"))
							{
								httpResponse.RedirectLocation += string.Format("{0}={1}&", WebUtility.UrlEncode(input.Key), WebUtility.UrlEncode(input.Value));
							}
						}
						httpResponse.RedirectLocation = httpResponse.RedirectLocation.TrimEnd('?', '&');
					}
				}
				else
				{
					GenerateReport(callContext, httpRequest, httpResponse);
				}
			}
			else if (httpRequest.BasePath.Equals("/api/web2") || httpRequest.BasePath.Equals("/api/web")) {
				GenerateWebApi(callContext, httpRequest, httpResponse);
			}
			else if (!callContext.Admin && !callContext.GroupAdmin &&
			         httpRequest.PathLowerCase.StartsWith("/admin/")) {
				httpResponse.StatusCode = 403;
				httpResponse.StatusDescription = "Forbidden";
			}
			else
			{
				base.HandleHttpRequest(callContext, httpRequest, httpResponse);
			}
		}

		/// <summary>
		/// Fans out to all storage servers when the target is "*". Otherwise it forwards the input
		/// stream to the single host from GetProxyTarget.
		/// </summary>
		protected override void ProxyRequest(CallContext callContext, SPHttpRequest httpRequest)
		{
			// Don't send request tracking details, otherwise we get session expired responses
			httpRequest.HideTelemetry = true;

			GetProxyTarget(callContext, httpRequest, out bool useSsl, out string hostIp, out int hostPort);

			if (hostIp == "*")
			{
				// Only api/system requests go to all servers; the function reads their levels as that handler does.
				if (!httpRequest.PathLowerCase.StartsWith("/api/system/"))
				{
					throw new HttpException(403, "This request cannot be proxied to multiple servers");
				}
				// Drops the first two request levels so that index 0 and 1 in
				// GetStorageServerProxyFunc refer to what follows the /api/system prefix.
				httpRequest.RequestLevels = httpRequest.RequestLevels.Skip(2).ToArray();
				// The per-server function is built before any server is contacted, so a request it
				// rejects fails with no network traffic.
				var getResponse = GetStorageServerProxyFunc(httpRequest, httpRequest.QueryStringEncoded);
				// Only child servers whose type is StorageServer are queried. The JSON result is a
				// dictionary keyed by host:port and is sent directly, bypassing the single-target
				// proxy.
				var servers = GetServersHelper().ChildServers().Where(s => s.ServerType == (int)PresetServerType.StorageServer).ToList();
				callContext.Response.Serialize(GetResponsesFromStorageServers(servers, getResponse), "application/json");
				callContext.Response.Send();
				return;
			}

			var proxyHeader = GetProxyHeader(httpRequest, out string callerGuid);

			ProxyRequest(callContext, httpRequest.InputStream, hostIp, hostPort, useSsl, proxyHeader);
		}

		/// <summary>
		/// Queries the servers in parallel, which is why a ConcurrentDictionary collects the
		/// results. Each server gets its own proxy, using its admin password looked up by
		/// host:port, a 5-second connect timeout and JSON accept. Any exception is stored as a 500
		/// entry carrying the message, so one failing server does not stop the others. Servers with
		/// the same host:port overwrite each other's entry.
		/// </summary>
		private ConcurrentDictionary<string, ServerResponse> GetResponsesFromStorageServers(List<BaseServerProperties> servers, Func<SPSystemApiServiceProxy, ServerResponse> getResponse)
		{
			var responses = new ConcurrentDictionary<string, ServerResponse>();
			Parallel.ForEach(servers, server =>
			                          {
				                          var ipPort = $"{server.Host}:{server.Port}";
				                          try
				                          {
					                          using (var systemApiProxy = new SPSystemApiServiceProxy(server.Host, server.Port, "admin", ASGlobals.GetAdminPassword(ipPort), true))
					                          {
						                          systemApiProxy.ConnectTimeout = 5;
						                          systemApiProxy.Accept = "application/json";
						                          var response = getResponse(systemApiProxy);
						                          response.Guid = server.ServerGuid;
						                          response.ServerType = (PresetServerType)server.ServerType;
						                          response.StoragePoolId = server.StoragePoolId;
						                          responses[ipPort] = response;
					                          }
				                          }
				                          catch (Exception e)
				                          {
					                          responses[ipPort] = new ServerResponse
					                                              {
						                                              Address = ipPort,
						                                              Guid = server.ServerGuid,
						                                              ServerType = (PresetServerType)server.ServerType,
						                                              StoragePoolId = server.StoragePoolId,
						                                              StatusCode = 500,
						                                              StatusDescription = e.Message,
					                                              };
				                          }
			                          });
			return responses;
		}

		/// <summary>
		/// Turns the request into a function that each server's proxy runs. The request body is
		/// read once here and captured in the closure, because the input stream cannot be read
		/// again for every server.
		/// </summary>
		private Func<SPSystemApiServiceProxy, ServerResponse> GetStorageServerProxyFunc(SPHttpRequest httpRequest, string queryString)
		{
			if (httpRequest.HttpMethod == "GET")
			{
				// GET rules: a tunnels path lists tunnels. With no query, one level means all
				// settings and two levels mean the named setting. Example: levels settings and Foo
				// give GetSettingAsServerResponse("Foo"). With a query, only a single level is
				// allowed and the query string is passed on.
				if (httpRequest.PathLowerCase.StartsWith("/api/system/tunnels"))
				{
					return proxy => proxy.GetTunnelsAsServerResponse();
				}
				if (httpRequest.QueryParams.Count == 0)
				{
					if (httpRequest.RequestLevels.Length <= 1)
					{
						return proxy => proxy.GetSettingsAsServerResponse();
					}
					var setting = httpRequest.RequestLevels[1];
					return proxy => proxy.GetSettingAsServerResponse(setting);
				}
				if (httpRequest.RequestLevels.Length > 1)
				{
					throw new HttpException(403, "This request cannot be proxied to multiple servers");
				}
				return proxy => proxy.GetSettingsAsServerResponse(queryString);
			}
			if (httpRequest.HttpMethod == "PUT")
			{
				// A text/xml PUT sends the whole UTF-8 body as the setting XML. An empty body
				// gives 400.
				if (httpRequest.ContentType.Equals("text/xml"))
				{
					if (httpRequest.ContentLength == 0)
					{
						throw new HttpException(400, "Please provide the setting value in the body of the request");
					}
					var xml = httpRequest.InputStream.ReadBytes((int)httpRequest.ContentLength).FromUtf8();
					return proxy => proxy.SetSettingAsServerResponse(xml);
				}
				// Otherwise a PUT needs exactly two levels. Level 1 is the setting name and the
				// body is deserialized as its string value.
				if (httpRequest.RequestLevels.Length == 2 || httpRequest.ContentType.Equals("text/xml"))
				{
					if (httpRequest.ContentLength == 0)
					{
						throw new HttpException(400, "Please provide the setting value in the body of the request");
					}
					var name = httpRequest.RequestLevels[1];
					string value = httpRequest.Deserialize<string>();
					return proxy => proxy.SetSettingAsServerResponse(name, value);
				}
				throw new HttpException(403, "This request cannot be proxied to multiple servers");
			}
			// A PATCH body is deserialized as a JSON object of several settings. An empty body
			// gives 400.
			if (httpRequest.HttpMethod == "PATCH")
			{
				if (httpRequest.ContentLength == 0)
				{
					throw new HttpException(400, "Please provide the setting value in the body of the request");
				}
				var values = httpRequest.Deserialize<JObject>();
				return proxy => proxy.SetSettingsAsServerResponse(values);
			}
			
			// Any method other than GET, PUT or PATCH cannot be fanned out.
			throw new HttpException(403, "This request method cannot be proxied to multiple servers");
		}

		/// <summary>
		/// Uses the Host-SS header when present, with SSL matching the incoming connection. Without
		/// the header the base picks the target.
		/// </summary>
		protected override void GetProxyTarget(CallContext callContext, SPHttpRequest httpRequest, out bool useSsl, out string hostIp, out int hostPort)
		{
			if (httpRequest.RequestHeaders.TryGetValue("Host-SS", out string ipPort))
			{
				// There is a proxy configured by an admin sub-admin or client
				useSsl = callContext.SecureConnection;

				// Requests from a user whose name is not a GUID, and not headed for a client, are
				// re-authorized as admin of the target. The header is "Basic " plus Base64 of the
				// UTF-8 text "admin:" and that server's password, and the connection is closed
				// after the call.
				if (!httpRequest.UserName.IsGuid() && !httpRequest.RequestHeaders.ContainsKey("Host-Client"))
				{
					var credentials = "admin:" + ASGlobals.GetAdminPassword(ipPort);
					httpRequest.RequestHeaders["Authorization"] = "Basic " + credentials.ToUtf8().ToBase64();
					httpRequest.RequestHeaders["Connection"] = "close";
				}

				// A lone "*" is not an address; it is passed on with port 0 so that ProxyRequest
				// fans the request out to every storage server.
				if (ipPort.Length == 1 && ipPort[0] == '*')
				{
					hostIp = ipPort;
					hostPort = 0;
				}
				else
				{
					hostIp = ipPort.RemovePortNumber();
					hostPort = ipPort.GetPortNumber();
				}

				return;
			}
			base.GetProxyTarget(callContext, httpRequest, out useSsl, out hostIp, out hostPort);
		}

		/// <summary>
		/// A Host-Client header routes to a backup client through its storage server. A Host-SS
		/// header routes to a storage server. Returning false means this server handles the request
		/// itself. Both header values are recorded in the telemetry properties when telemetry
		/// exists.
		/// </summary>
		protected override bool IsAuthenticatedProxyRequest(CallContext callContext)
		{
			if (callContext.Request.RequestHeaders.TryGetValue("Host-Client", out string accountGuidAndHost))
			{
				
				if (callContext.Request.Telemetry is OperationTelemetry telemetry)
				{
					telemetry.Properties["Host-Client"] = accountGuidAndHost;
				}

				// Remote management mode None refuses the request. RequirePassword authenticates
				// the caller as an admin. Any other mode lets the request through with no
				// authentication at this point.
				if (ASGlobals.Settings.RemoteManagement == RemoteManagementMode.None)
				{
					callContext.Response.KeepAlive = false;
					
					_asLogger.Warn("Remote management of clients via this server is not enabled");
					throw new InvalidOperationException("Remote management of clients via this server is not enabled");
				}

				if (ASGlobals.Settings.RemoteManagement == RemoteManagementMode.RequirePassword)
				{
					AuthenticateAndAuthorizeProxyRequest(callContext, callContext.Request);
				}

				// The header must look like accountGuid@host:port, with the last colon after the
				// '@'. Example: "abc@pc1:8080" gives '@' at index 3 and ':' at index 7, so the
				// account guid is "abc". The host part is only used in the debug log.
				var indexOfAt = accountGuidAndHost.IndexOf('@');
				var indexOfColon = accountGuidAndHost.LastIndexOf(':');
				if (indexOfAt < 0 || indexOfColon < indexOfAt)
				{
					callContext.Response.KeepAlive = false;
					throw new UnauthorizedAccessException("Invalid Host-Client header; must be in form accountGuid@hostName:port");
				}

				var accountGuid = accountGuidAndHost.Remove(indexOfAt);
				var queryFields = new[] { BackupAccountInfo.Columns.StorageServer, BackupAccountInfo.Columns.StorageServerPort };
				// Looks up the account's storage server and port and writes them into Host-SS, so
				// GetProxyTarget sends the request to that storage server. An unknown guid gives
				// an unauthorized error.
				using (var reader = new Select(queryFields)
					.From(BackupAccountInfo.Schema)
					.Where(BackupAccountInfo.Columns.Guid).IsEqualTo(accountGuid)
					.ExecuteReader())
				{
					if (!reader.Read())
					{
						callContext.Response.KeepAlive = false;
						throw new UnauthorizedAccessException("No account found with a guid of " + accountGuid);
					}

					var storageServer = reader.GetString(0);
					var port = reader.GetInt32(1);

					callContext.Request.RequestHeaders["Host-SS"] = Formatting.ToIpPort(storageServer, port);
					_asLogger.Debug("Proxying to client {0} on SS {1}:{2}", accountGuidAndHost, storageServer, port);
				}

				return true;
			}

			if (callContext.Request.RequestHeaders.TryGetValue("Host-SS", out string storageServerIpPort))
			{
				if (callContext.Request.Telemetry is OperationTelemetry telemetry) {
					telemetry.Properties["Host-SS"] = storageServerIpPort;
				}

				// Some session types skip authentication. Type14 always does. Type13 does unless
				// the base path is /api/agents. Type12 does only for /sys/accounts and
				// /sys/server.
				if (callContext.Session?.SessionType == HttpSessionType.Type14)
				{
					return true;
				}
				if (callContext.Session?.SessionType == HttpSessionType.Type13 && !callContext.Request.BasePath.StartsWith("/api/agents")) {
					return true;
				}
				if (callContext.Session?.SessionType == HttpSessionType.Type12) {
					if (callContext.Request.BasePath.StartsWith("/sys/accounts")
					    || callContext.Request.BasePath.StartsWith("/sys/server")) {
						return true;
					}
				}
				// A GUID user name is a backup client account. Failed authentication feeds
				// ProgressiveBackoff keyed by user@address. The Host-SS value must also match the
				// string the authenticator left in callContext.Context, so a client can only reach
				// its own storage server.
				if (callContext.Request.UserName.IsGuid())
				{
					if (!ClientAuthenticator.Authenticate(callContext))
					{
						ProgressiveBackoff($"{callContext.UserName}@{callContext.RemoteAddress}", false);
						callContext.Response.KeepAlive = false;
						throw new UnauthorizedAccessException("Unable to proxy requests for account " + callContext.Request.UserName);
					}

					if (!storageServerIpPort.SameText(callContext.Context as string))
					{
						callContext.Response.KeepAlive = false;
						throw new UnauthorizedAccessException("Unable to proxy requests for account " + callContext.Request.UserName + " since the StorageServer does not match");
					}
				}
				else
				{
					AuthenticateAndAuthorizeProxyRequest(callContext, callContext.Request);
				}

				// A GUID target that equals this server's own GUID is handled locally. Any other
				// GUID is mapped to its ip:port. A storage admin whose collection lacks the
				// server's pool gets the same not-found error as for an unknown server.
				if (storageServerIpPort.IsGuid())
				{
					if (storageServerIpPort.SameText(Globals.BaseSettings.ServerGuid))
					{
						return false;
					}
					// Map guid to IP for proxying
					var server = GetLegacyMapper().GetServerIdentityByGuid(storageServerIpPort);
					if (callContext.StorageAdmin && !DoesStorageAdminHaveAccessToStoragePool(callContext.AdminBackupGroup, server.PoolId ?? 0, callContext.Request.UserName))
					{
						throw new EntryNotFoundException(Formatting.FormatWith(AccountServer.Properties.Resources.The_server_x_does_not_exist, "GUID " + storageServerIpPort));
					}
					callContext.Request.RequestHeaders["Host-SS"] = server.IpPort;
				}
				else if (storageServerIpPort.Length > 0 && storageServerIpPort[0] == '*')
				{
					if (callContext.StorageAdmin)
					{
						throw new UnauthorizedAccessException("Storage Administrator " + callContext.Request.UserName + " is not allowed to proxy requests to multiple servers");
					}
				}
				else
				{
					// For an ip:port target, this server handles the request when the address maps
					// to its own GUID. An unknown address is checked against pool id 0 for storage
					// admins.
					var server = GetLegacyMapper().GetServerIdentityByIpPort(storageServerIpPort);
					if (server?.Guid != null && server.Guid.SameText(Globals.BaseSettings.ServerGuid))
					{
						return false;
					}
					if (callContext.StorageAdmin && !DoesStorageAdminHaveAccessToStoragePool(callContext.AdminBackupGroup, server?.PoolId ?? 0, callContext.Request.UserName))
					{
						throw new EntryNotFoundException(Formatting.FormatWith(AccountServer.Properties.Resources.The_server_x_does_not_exist, storageServerIpPort));
					}
				}
				
				return true;
			}

			return base.IsAuthenticatedProxyRequest(callContext);
		}

		/// <summary>
		/// The &amp;&amp; binds first, so the token authenticator is used when the session has a
		/// bearer token, or when there is no session and the request carries one. After
		/// authentication, read-only users are refused. Storage admins are checked first, so a user
		/// who is both a storage admin and a group admin is judged by the storage rules only. Group
		/// admins are limited to the XML-RPC whitelist, and everyone else must be an Admin.
		/// </summary>
		private void AuthenticateAndAuthorizeProxyRequest(CallContext callContext, SPHttpRequest request)
		{
			var authenticator = callContext.Session?.HasBearerToken == true || callContext.Session == null && RequestHasBearerToken(callContext.Request)
				                    ? ASTokenAuthenticator
				                    : SPAuthenticator;
			if (!authenticator.Authenticate(callContext))
			{
				throw new UnauthorizedAccessException("Unable to proxy requests for account " + request.UserName);
			}
			if (callContext.ReadOnly)
			{
				throw new UnauthorizedAccessException("Unable to proxy requests for account " + request.UserName + " since user is a ReadOnly user");
			}
			if (callContext.StorageAdmin)
			{
				if (!IsStorageAdminAllowedToRequest(callContext))
				{
					throw new UnauthorizedAccessException("Unable to proxy this request for account " + request.UserName + " since user is a Storage Administrator with restricted access");
				}
			}
			else if (callContext.GroupAdmin)
			{
				if (!IsCollectionAdminAllowedToRequest(callContext))
				{
					throw new UnauthorizedAccessException("Unable to proxy this request for account " + request.UserName + " since user is a Collection Administrator with restricted access");
				}
			}
			else if (!callContext.Admin)
			{
				throw new UnauthorizedAccessException("Unable to proxy requests for account " + request.UserName + " since user is not an Admin");
			}
		}
		
		/// <summary>
		/// Throws when the admin has no collection. Otherwise it returns true only if one of that
		/// collection's storage pools has the given id.
		/// </summary>
		public bool DoesStorageAdminHaveAccessToStoragePool(int? adminBackupGroupId, int storagePoolId, string userName)
		{
			if (!adminBackupGroupId.HasValue)
			{
				throw new Exception("Storage Administrator " + userName + " must be assigned to a Collection");
			}
			var storagePools = GetGroupManager().GetStoragePoolsForGroup(adminBackupGroupId.Value);
			return storagePools.Any(item => item.Id == storagePoolId);
		}

		/// <summary>
		/// Refuses only non-GET requests under /sys/server. Every other path and method is allowed
		/// for storage admins.
		/// </summary>
		private bool IsStorageAdminAllowedToRequest(CallContext callContext)
		{
			var httpRequest = callContext.Request;
			var pathLower = httpRequest.PathLowerCase;

			if (pathLower.StartsWith("/sys/server", StringComparison.Ordinal)
				&& httpRequest.HttpMethod != "GET")
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Lower-case XML-RPC operation names. The caller lower-cases the operation before the
		/// lookup, so matching ignores case.
		/// </summary>
		private readonly static List<string> _allowedProxiedXmlRpcCallsByCollectionAdmin = new List<string>
		                                                                                             {
			                                                                                             "service.stoptask",
			                                                                                             "service.stoptasks",
			                                                                                             "service.starttasks",
			                                                                                             "service.status"
		                                                                                             };

		/// <summary>
		/// The operation is read from the request content. A request with no operation is refused.
		/// </summary>
		private bool IsCollectionAdminAllowedToRequest(CallContext callContext)
		{
			var httpRequest = callContext.Request;
			var operation = httpRequest.GetOperationFromContent();

			if (Formatting.IsNullOrEmpty(operation))
			{
				return false;
			}

			return _allowedProxiedXmlRpcCallsByCollectionAdmin.Contains(operation.ToLowerInvariant());
		}

		/// <summary>
		/// Only searches here when the base found nothing. "updates/console..." maps under
		/// SPUpdateSearchPath with "updates/" removed and slashes turned into backslashes. Example:
		/// updates/console/a.zip gives SPUpdateSearchPath\console\a.zip. "clientupdates/..." maps
		/// under UpdateSearchPath and marks a found file as an attachment.
		/// </summary>
		protected override void FindPhysicalFile(string relativePath, out FileInformation fileInfo, out bool isAttachment)
		{
			base.FindPhysicalFile(relativePath, out fileInfo, out isAttachment);
			if (fileInfo != null)
			{
				return;
			}
			if (relativePath.ToLower().StartsWith("updates/console"))
			{
				var filePath = Path.Combine(Globals.BaseSettings.SPUpdateSearchPath, relativePath.Replace("updates/", "").Replace('/', '\\'));
				fileInfo = Storage.FileSystem.GetEntry(filePath);
				if (fileInfo != null)
				{
					return;
				}
			}
			
			if (fileInfo == null && relativePath.ToLower().StartsWith("clientupdates/"))
			{
				var filePath = Path.Combine(ASGlobals.Settings.UpdateSearchPath, relativePath.Substring("clientupdates/".Length).Replace('/', '\\'));
				fileInfo = Storage.FileSystem.GetEntry(filePath);
				isAttachment = fileInfo != null;
			}
		}
		
		/// <summary>
		/// Works only with a Type1 session whose BearerToken holds the id of another session that
		/// still exists and has not expired. On success both references point to that session and
		/// the Session and SetSessionCookie query parameters are queued for removal. On any failure
		/// userSession becomes null and sessionToSaveToSessionCookie is left unchanged.
		/// </summary>
		protected override void SetSessionCookieFromOnceOffSession(
			List<string> queryParamsToRemove,
			ref SPHttpSession userSession, 
			ref SPHttpSession sessionToSaveToSessionCookie)
		{
			if (userSession == null)
			{
				throw new ArgumentNullException(nameof(userSession));
			}
			if (userSession.SessionType != HttpSessionType.Type1)
			{
				Logger.Warn($"Session {userSession.Id} is not a once-off session. The SetSessionCookie option can only be used with once-off sessions.");
				userSession = null;
			}
			else if (string.IsNullOrWhiteSpace(userSession.BearerToken))
			{
				Logger.Error($"Properties of once-off session {userSession.Id} did not contain a session ID");
				userSession = null;
			}
			else if (!GetSessionManager().TryGetSession(userSession.BearerToken, out var session)
			         || session.Expire < DateTime.UtcNow)
			{
				Logger.Debug("Token session missing or expired");
				userSession = null;
			}
			else
			{
				userSession = session;
				sessionToSaveToSessionCookie = session;
				queryParamsToRemove.Add("Session");
				queryParamsToRemove.Add("SetSessionCookie");
			}
		}

		/// <summary>
		/// Loads the account row by GUID. IsNew means no row was found, so both names are null and
		/// the result is false.
		/// </summary>
		protected override bool GetAccountAndGroupName(string accountGuid, out string groupName, out string accountName)
		{
			var account = new BackupAccountInfo(BackupAccountInfo.Columns.Guid, accountGuid);
			if (account.IsNew)
			{
				groupName = null;
				accountName = null;
				return false;
			}
			groupName = account.BackupGroup;
			accountName = account.AccountName;
			return true;
		}

		protected override bool AllowSkipOriginHeaderCheck(SPHttpRequest httpRequest)
		{
			// We allow skipping origin header check only for GAT pathway
			return httpRequest.PathLowerCase.StartsWith("/auth/token", StringComparison.Ordinal)
			       && "post".Equals(httpRequest.HttpMethod, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The base routes get the first chance. Returning false lets the caller go on handling the
		/// request.
		/// </summary>
		protected override bool HandleRestRequest(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			if (base.HandleRestRequest(callContext, httpRequest, httpResponse))
			{
				return true;
			}
			if (httpRequest.PathLowerCase.StartsWith("/jreupdates/"))
			{
				RedirectToJre(httpRequest, httpResponse);
				return true;
			}
			if (httpRequest.PathLowerCase.StartsWith("/clientupdates/"))
			{
				RedirectToClientUpdate(httpRequest, httpResponse);
				return true;
			}
			if (httpRequest.PathLowerCase.StartsWith("/brandupdates/"))
			{
				RedirectToBrandUpdate(httpRequest, httpResponse);
				return true;
			}
			if (httpRequest.PathLowerCase.StartsWith("/api/traffic/names"))
			{
				RespondWithIpLookUp(httpResponse);
				return true;
			}
			return false;
		}

		protected override SPXmlRpcService CreateXmlRpcService()
		{
			return ServiceProvider.GetRequiredService<ASXmlRpcService>();
		} 

		/// <summary>
		/// Path segments after /brandupdates/ give the brand, compatibility and client type. Their
		/// defaults are A5BP, 1 and RESTORE_DESKTOP. Example: /brandupdates/XY/2/backup_desktop
		/// gives brand XY, compatibility 2 and the type name upper-cased before conversion. A bad
		/// number or type gives 400.
		/// </summary>
		private void RedirectToBrandUpdate(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			var parameters = httpRequest.Path.Substring("/brandupdates/".Length).Split('/');

			var brandId = "A5BP";
			if (parameters.Length > 0 && !Formatting.IsNullOrEmpty(parameters[0]))
			{
				brandId = parameters[0];
			}

			var brandCompatibility = 1;
			if (parameters.Length > 1 && !Formatting.IsNullOrEmpty(parameters[1]) && !int.TryParse(parameters[1], out brandCompatibility)) {
				httpResponse.StatusCode = 400;
				httpResponse.StatusDescription = "Invalid brand compability.";
				return;
			}

			var clientType = ClientType.RESTORE_DESKTOP;
			if (parameters.Length > 2 && !Formatting.IsNullOrEmpty(parameters[2]))
				try {
					clientType = parameters[2].ToUpper().ToEnum<ClientType>();
				}
				catch (Exception) {
					httpResponse.StatusCode = 400;
					httpResponse.StatusDescription = "Invalid client type.";
					return;
			}

			var brandUpdate = UpdateManager.GetLatestBrandUpdate(brandId, brandCompatibility, clientType);
			var clientFilePath = brandUpdate?.FilePath;

			if (clientFilePath != null)
			{
				_asLogger.Debug("Serving brand update from {0}", clientFilePath);
				httpResponse.StatusCode = 302;
				// Converts the file path into a URL under /clientupdates by cutting off
				// UpdateSearchPath, with any trailing backslash ignored, and flipping the slashes.
				// Example: with UpdateSearchPath D:\Updates\ and file D:\Updates\b\x.exe, the
				// location is /clientupdates/b/x.exe. FindPhysicalFile's clientupdates branch maps
				// this back to the same file.
				httpResponse.RedirectLocation = "/clientupdates" + clientFilePath.Substring(ASGlobals.Settings.UpdateSearchPath.TrimEnd('\\').Length).Replace('\\', '/');
			}
			else
			{
				httpResponse.StatusCode = 404;
				httpResponse.StatusDescription = Formatting.FormatWith("Could not find any update for brand id {0} and compatibility {1}", brandId, brandCompatibility);
			}
		}

		/// <summary>
		/// After the base details, asks each known server for /api/traffic/data over HTTPS with
		/// that server's admin password. Each trimmed response body is appended as lines. Failures
		/// are logged at debug level and skipped.
		/// </summary>
		protected override void GetTrafficDetails(StringBuilder result)
		{
			base.GetTrafficDetails(result);
			
			var servers = GetServersHelper().GetServers();
			foreach (var server in servers)
			{
				// Get traffic details from TLS port first, as this port should always work
				var uri = new UriBuilder("https", server.Host, server.Port, "/api/traffic/data").Uri;
				try
				{
					var request = (HttpWebRequest) WebRequest.Create(uri);
					request.Credentials = new NetworkCredential("admin", ASGlobals.GetAdminPassword(server.Host.ToIpPort(server.Port)));
					using (var response = request.GetResponse())
					using (var responseStream = response.GetResponseStream())
					{
						if (responseStream != null)
						{
							result.AppendLine(responseStream.ReadToEndAsString().Trim());
						}
					}
				}
				catch (Exception exception)
				{
					_asLogger.Debug(exception, "Exception while getting traffic details from " + uri + ": " + exception.Message);
				}
			}
		}

		/// <summary>
		/// Builds plain text in two sections, each left out when empty. Server lines are
		/// host=TypeN, where N counts servers of the same type from 1. Example: two storage servers
		/// give hostA=StorageServer1 and hostB=StorageServer2. Account lines pair each key with its
		/// value from GetAccountsLastIp.
		/// </summary>
		private void RespondWithIpLookUp(SPHttpResponse httpResponse)
		{
			var result = new StringBuilder();
			var servers = GetServersHelper().GetServers();
			if (servers.Count > 0)
			{
				result.AppendLine("Servers:");
				// Format: ip=type{typeCountIndex}
				var addressTypeReferences = new Dictionary<PresetServerType, int>();
				foreach (var server in servers)
				{
					var type = (PresetServerType) server.ServerType;
					if (!addressTypeReferences.TryGetValue(type, out var typeIndex))
					{
						typeIndex = 0;
					}
					typeIndex++;
					addressTypeReferences[type] = typeIndex;
					result.Append(server.Host);
					result.Append('=');
					result.Append(type);
					result.Append(typeIndex);
					result.AppendLine();
				}
			}
			var ipForAccounts = GetASManager().GetAccountsLastIp();
			if (ipForAccounts.Count > 0)
			{
				result.AppendLine("Accounts:");
				// Format: ip=guid
				foreach (var entry in ipForAccounts)
				{
					result.Append(entry.Key);
					result.Append('=');
					result.Append(entry.Value);
					result.AppendLine();
				}
			}
			httpResponse.Serialize(result, "text/plain");
		}

		/// <summary>
		/// Segments after /jreupdates/ give platform and bitness, with defaults windows and 64.
		/// Exactly three segments use UpdateManager with the third segment, and any other count
		/// uses the Gen1 manager. Example: /jreupdates/linux/32 asks Gen1 for a linux 32-bit JRE.
		/// </summary>
		private void RedirectToJre(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			var parameters = httpRequest.Path.Substring("/jreupdates/".Length).Split('/');

			var platform = "windows";
			if (parameters.Length > 0 && !Formatting.IsNullOrEmpty(parameters[0]))
			{
				platform = parameters[0];
			}

			var bitness = 64;
			if (parameters.Length > 1 && !Formatting.IsNullOrEmpty(parameters[1]))
			{
				bitness = parameters[1].ToInt();
			}
			
			string jreFilePath = null;
			if (parameters.Length == 3)
			{
				var update = UpdateManager.GetLatestJavaJre(platform, bitness, parameters[2]);
				jreFilePath = update?.FilePath;
			}
			else
			{
				jreFilePath = GetUpdateManagerGen1().GetLatestJavaJre(platform, bitness);
			}

			if (jreFilePath != null)
			{
				_asLogger.Debug("Serving JRE update from {0}", jreFilePath);
				// A .jre file redirects at once. A .zip file needs a User-Agent, or the reply is
				// 412, and then falls through to the same redirect. Any other extension gives 500.
				switch (Path.GetExtension(jreFilePath).ToLowerInvariant())
				{
					case ".zip":
						if (Formatting.IsNullOrEmpty(httpRequest.UserAgent))
						{
							httpResponse.StatusCode = 412;
							httpResponse.StatusDescription = "The SP Console must be upgraded before new Backup Clients can be deployed.";
							return;
						}
						break;
					case ".jre":
						httpResponse.StatusCode = 302;
						httpResponse.RedirectLocation = "/clientupdates" + jreFilePath.Substring(ASGlobals.Settings.UpdateSearchPath.TrimEnd('\\').Length).Replace('\\', '/');
						return;
					default:
						httpResponse.StatusCode = 500;
						httpResponse.StatusDescription = "Unknown JRE format";
						return;
				}
				httpResponse.StatusCode = 302;
				httpResponse.RedirectLocation = "/clientupdates" + jreFilePath.Substring(ASGlobals.Settings.UpdateSearchPath.TrimEnd('\\').Length).Replace('\\', '/');
			}
			else
			{
				httpResponse.StatusCode = 404;
				httpResponse.StatusDescription = "No JRE updates found";
			}
		}

		private void RedirectToClientUpdate(SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			// Clears the content type and output stream and disables keep-alive first, so every
			// outcome below sends only a status and headers.
			httpResponse.ContentType = null;
			httpResponse.KeepAlive = false;
			httpResponse.OutputStream = null;

			// Segments after /clientupdates/ give brand, platform and a client type code, with
			// defaults a5bp, windows and DL.
			var parameters = httpRequest.Path.Substring("/clientupdates/".Length).Split('/');

			var brand = "a5bp";
			if (parameters.Length > 0 && !Formatting.IsNullOrEmpty(parameters[0]))
			{
				brand = parameters[0];
			}
			
			var platform = "windows";
			if (parameters.Length > 1 && !Formatting.IsNullOrEmpty(parameters[1]))
			{
				platform = parameters[1];
			}

			var clientTypeFile = "DL";
			if (parameters.Length > 2 && !Formatting.IsNullOrEmpty(parameters[2]))
			{
				clientTypeFile = parameters[2].ToUpper();
			}

			var clientType = ClientType.RESTORE_DESKTOP;
			Version minVersion;
			// DL and SE map to their client types with minimum version 6.0. ESE, and any unknown
			// code, use RESTORE_DESKTOP with minimum 8.0. Example: /clientupdates/b/mac/se asks
			// Gen1 for a WINTEL_WINSERVER update of at least 6.0 on mac.
			switch (clientTypeFile)
			{
				case "DL":
					clientType = ClientType.BACKUP_DESKTOP;
					minVersion = new Version(6, 0, 0, 0);
					break;
				case "SE":
					clientType = ClientType.WINTEL_WINSERVER;
					minVersion = new Version(6, 0, 0, 0);
					break;
				case "ESE":
					clientType = ClientType.RESTORE_DESKTOP;
					minVersion = new Version(8, 0, 0, 0);
					break;
				default:
					minVersion = new Version(8, 0, 0, 0);
					break;
			}
			var clientUpdateHelper = ServiceProvider.GetRequiredService<IClientUpdateHelper>();
			// An unparsable maximum version leaves maxVersion null.
			Version.TryParse(clientUpdateHelper.GetClientMaxVersion(), out Version maxVersion);

			// Only RESTORE_DESKTOP goes to UpdateManager with the maximum version. The other types
			// go to the Gen1 manager, which has no upper bound.
			ClientUpdate clientUpdate = clientType == ClientType.RESTORE_DESKTOP 
				? UpdateManager.GetLatestClientUpdate(brand, platform, clientType, minVersion, maxVersion)
				: GetUpdateManagerGen1().GetLatestClientUpdate(brand, platform, clientType, minVersion);

			if (clientUpdate != null)
			{
				// With no User-Agent, only files whose path contains "Java5", ignoring case, are
				// served.
				if (Formatting.IsNullOrEmpty(httpRequest.UserAgent) && clientUpdate.FilePath.IndexOf("Java5", StringComparison.OrdinalIgnoreCase) < 0)
				{
					// Console is trying to download a 8.x client via 8.x SPU format and this is not supported
					httpResponse.StatusCode = 412;
					httpResponse.StatusDescription = "The SP Console must be upgraded before new Backup Clients can be deployed.";
					return;
				}
				httpResponse.StatusCode = 302;
				httpResponse.RedirectLocation = "/clientupdates" + clientUpdate.FilePath.Substring(ASGlobals.Settings.UpdateSearchPath.TrimEnd('\\').Length).Replace('\\', '/');
			}
			else
			{
				httpResponse.StatusCode = 404;
				httpResponse.StatusDescription = "No client updates found";
			}
		}

		/// <summary>
		/// The report name is the path without its first eight characters, URL-decoded. For
		/// example, /report/SPVersionReport gives SPVersionReport. The content type is set before
		/// generation.
		/// </summary>
		private void GenerateReport(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			var reportName = WebUtility.UrlDecode(httpRequest.Path.Substring(8));
			
			var reportManager = ServiceProvider.GetRequiredService<IReportManager>();
			httpResponse.ContentType = reportManager.GetReportContentType(reportName);
			
			string reportResult;
			try
			{
				using (var cancellationTokenSource = new CancellationTokenSource())
				{
					cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(ASGlobals.Settings.MaxReportRunTimeMinute));
					
					reportResult = reportManager.GenerateReport(callContext, reportName, httpRequest.QueryParams, cancellationTokenSource.Token);

					// When the time limit passes, the cancellation is only logged. Whatever the
					// report manager returned is still sent.
					if (cancellationTokenSource.IsCancellationRequested)
					{
						Logger.Warn($"Report '{reportName}' requested by user '{httpRequest.UserName}' took more than {ASGlobals.Settings.MaxReportRunTimeMinute} minutes to generate and was canceled.");
					}
				}
			}
			catch (InvalidOperationException ex)
			{
				_asLogger.Warn(callContext.UserName + "@" + callContext.RemoteAddress + ": " + ex.Message);
				httpResponse.StatusCode = 403;
				httpResponse.StatusDescription = ASGlobals.Settings.HttpExposeErrorDetails ? ex.Message : HttpStatusCode.Forbidden.GetDescription();
				return;
			}
			catch (Exception ex)
			{
				_asLogger.Error(ex, Properties.Resources.Error_generating_report_x, reportName + ": " + ex.Message);
				reportResult = ASGlobals.Settings.HttpExposeErrorDetails ? ex.Message : Formatting.FormatWith(Properties.Resources.Error_generating_report_x, reportName);
			}
			httpResponse.OutputStream = reportResult.ToStream();
		}

		private void GenerateWebApi(CallContext callContext, SPHttpRequest httpRequest, SPHttpResponse httpResponse)
		{
			// The API name is the path after the base path and its slash. Example:
			// /api/web2/usage.csv gives usage.csv. A path no longer than the base path plus one
			// character gives an empty name.
			var apiName = httpRequest.Path.Length > httpRequest.BasePath.Length + 1
				? WebUtility.UrlDecode(httpRequest.Path.Substring(httpRequest.BasePath.Length + 1))
				: string.Empty;
			var cancellationTokenSource = new CancellationTokenSource();
			try
			{
				cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(ASGlobals.Settings.MaxWebAPIRunTimeSeconds));
				
				var stopWatch = Stopwatch.StartNew();
				httpResponse.OutputStream = WebApiManager.GenerateWebApi(callContext, apiName, httpRequest.QueryParams, cancellationTokenSource.Token).ToStream();
				var elapsedTime = stopWatch.Elapsed.TotalSeconds;
				
				// Runs taking longer than WebApiQueryLogThreshold seconds are logged at Info,
				// others at Debug.
				Logger.Log(elapsedTime > ASGlobals.Settings.WebApiQueryLogThreshold ? LogLevel.Info : LogLevel.Debug, "Web API '{0}{1}{2}' requested by {3}@{4} took {5} seconds",
					httpRequest.Path, Formatting.IsNullOrEmpty(httpRequest.QueryStringEncoded) ? string.Empty : "?", httpRequest.QueryStringEncoded, httpRequest.UserName,
					callContext.RemoteAddress, elapsedTime.ToString("0.###"));
				
				// Names without an extension are returned as JSON. Others get the MIME type for
				// their extension. The content type is set only when generation succeeds.
				if (Path.GetExtension(apiName) == string.Empty) {
					httpResponse.ContentType = "application/json";
				}
				else {
					httpResponse.ContentType = Storage.GetMimeType(apiName);
				}
			}
			catch (InvalidOperationException ex)
			{
				if (cancellationTokenSource.IsCancellationRequested)
				{
					_asLogger.Warn(callContext.UserName + "@" + callContext.RemoteAddress + ": Web API query timed out : " + callContext.Request.Path + "?" + callContext.Request.QueryStringEncoded + " ");
					httpResponse.StatusCode = 408;
					httpResponse.StatusDescription = ASGlobals.Settings.HttpExposeErrorDetails ? ex.Message : HttpStatusCode.RequestTimeout.GetDescription();
				}
				else
				{
					_asLogger.Warn(callContext.UserName + "@" + callContext.RemoteAddress + ": " + ex.Message);
					httpResponse.StatusCode = 403;
					httpResponse.StatusDescription = ASGlobals.Settings.HttpExposeErrorDetails ? ex.Message : HttpStatusCode.Forbidden.GetDescription();
				}
			}
			catch (FileNotFoundException ex)
			{
				_asLogger.Warn(callContext.UserName + "@" + callContext.RemoteAddress + ": " + ex.Message);
				httpResponse.StatusCode = 404;
				httpResponse.StatusDescription = ASGlobals.Settings.HttpExposeErrorDetails ? ex.Message : HttpStatusCode.NotFound.GetDescription();
			}
			catch (OperationCanceledException ex)
			{
				_asLogger.Warn(callContext.UserName + "@" + callContext.RemoteAddress + ": Web API query timed out : " + callContext.Request.Path + "?" + callContext.Request.QueryStringEncoded + " ");
				httpResponse.StatusCode = 408;
				httpResponse.StatusDescription = ASGlobals.Settings.HttpExposeErrorDetails ? ex.Message : HttpStatusCode.RequestTimeout.GetDescription();
			}
			catch (Exception ex)
			{
				_asLogger.Error(ex, callContext.UserName + "@" + callContext.RemoteAddress + ": Error generating Web API " + apiName + ": " + ex.Message + " ");
				httpResponse.StatusCode = 500;
				httpResponse.StatusDescription = ASGlobals.Settings.HttpExposeErrorDetails ? ex.Message : HttpStatusCode.InternalServerError.GetDescription();
			}
			finally
			{
				// Disposed in finally so the timer behind CancelAfter is released whatever
				// happens.
				cancellationTokenSource.Dispose();
			}
		}

		/// <summary>
		/// Checks the database first. If that check throws, the base health check does not run.
		/// </summary>
		protected override void HealthCheck()
		{
			GetDBManager().HealthCheck();
			base.HealthCheck();
		}
	}
}
