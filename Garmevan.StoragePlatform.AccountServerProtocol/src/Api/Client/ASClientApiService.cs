/*
 * Serves account-server API calls from backup agents and storage servers. It resolves accounts by
 * GUID, falling back to legacy mappings, then reads or updates account records and returns client
 * responses, update lists, session descriptors and analysis data. Most methods hand off to the
 * injected managers and helpers kept in read-only properties, and a few query the database
 * directly through SubSonic selects. Session methods either create a session locally or open a
 * proxy to a storage server and create it there. Analysis reports become event args for the
 * account event helper, except scan query results, which are written as files to the event queue
 * directory.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using NLog;
using Microsoft.AspNetCore.Mvc;
using Renvinex.Utilities;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using SubSonic;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Sys.Server;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.AccountServer;
using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Helpers;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Params;
using Garmevan.StoragePlatform.AccountServer.QueryDataStore;
using Garmevan.StoragePlatform.AccountServerProtocol.Properties;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;

namespace Garmevan.StoragePlatform.AccountServerProtocol.Api.Client
{
	///<summary>
	///Implements the IASClientApiService service contract.
	///This service is used by the client, and also StorageServers for sending client events etc.
	///</summary>
	public class ASClientApiService : IASClientApiService, ICommonClientApiService, IDisposable
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Static, so every instance of the service shares one query store, and with it one
		/// scan-results data access object.
		/// </summary>
		private static readonly IQueryStore _queryStore = new QueryStore(new ScanResultsDataAccess());

		#region Constructor

		private IASDataKeyManager ASDataKeyManager { get; }
		private ISPSessionManager SessionManager { get; }
		private IAccountManager AccountManager { get; }
		private ILegacyMapper LegacyMapper { get; }
		private IGroupManager GroupManager { get; }
		private IUpdateManagerGen1 UpdateManagerGen1 { get; }
		private IBackupAccountHelper BackupAccountHelper { get; }
		private IAgentInfoHelper AgentInfoHelper { get; }
		private IAccountEventHelper AccountEventHelper { get; }

		/// <summary>
		/// Only stores the injected collaborators; nothing is checked or called here, so each
		/// dependency is first used when an endpoint needs it.
		/// </summary>
		public ASClientApiService(IASDataKeyManager asDataKeyManager, ISPSessionManager sessionManager,
		ILegacyMapper legacyMapper, IAccountManager accountManager, IGroupManager groupManager,
		IUpdateManagerGen1 updateManagerGen1, IBackupAccountHelper backupAccountHelper, IAgentInfoHelper agentInfoHelper , IAccountEventHelper accountEventHelper)
		{
			ASDataKeyManager = asDataKeyManager;
			SessionManager = sessionManager;
			AccountManager = accountManager;
			LegacyMapper = legacyMapper;
			GroupManager = groupManager;
			UpdateManagerGen1 = updateManagerGen1;
			BackupAccountHelper = backupAccountHelper;
			AgentInfoHelper = agentInfoHelper;
			AccountEventHelper = accountEventHelper;
		}

		#endregion

		#region Account setup & login
		#region HTTP controller endpoints
		/// <summary>
		/// Downloads a password protected zip file from the StorageServer containing files needed to boot the agent.
		/// </summary>
		/// <remarks>This function is not actively called anymore. GetClientUpdates returns a redirect URL that the agent knows
		/// how to download this file from when requesting an update from the AS.
		/// Newer agents will send this request directly to the SS.</remarks>
		/// <param name="callContext"></param>
		/// <param name="accountGuid">Guid of the backup account</param>
		/// <param name="key"></param>
		/// <returns></returns>
		public Stream GetWorkSpace(CallContext callContext, string accountGuid, string key)
		{
			// A value that is not a GUID is treated as a two-part path and split into its
			// directory part and its last segment for the legacy lookup; for example
			// "groupA/acct1" becomes "groupA" and "acct1".
			if (!accountGuid.IsGuid())
				accountGuid = LegacyMapper.GetAccountGuid(Path.GetDirectoryName(accountGuid),
				Path.GetFileName(accountGuid));
			var accParams = LegacyMapper.GetAccountParams(accountGuid);

			// The storage server address comes from the account parameters, and the port is
			// formatted with the invariant culture so no locale-specific digit grouping can enter
			// the URL.
			var url = new Uri("https://{0}:{1}/api/client/workspace".FormatWith(accParams.ServerIp, accParams.ServerPort.ToString(CultureInfo.InvariantCulture)));
			var request = (HttpWebRequest) WebRequest.Create(url);
			// The request authenticates to the storage server with the resolved account GUID as
			// user name and the caller's key as password.
			request.Credentials = new NetworkCredential(accountGuid, key);
			var response = request.GetResponse();
			var backupResponse = callContext.Response;
			// Content type and length are copied from the storage server's reply so the caller
			// sees the download exactly as the storage server described it, under a fixed file
			// name.
			backupResponse.ContentType = response.ContentType;
			backupResponse.ContentLength = response.ContentLength;
			backupResponse.DownloadFileName = "Files.zip";
			// The storage server's response stream is returned as is, so the zip is streamed
			// through to the caller rather than buffered here.
			return response.GetResponseStream();
		}
		#endregion

		public void Dispose()
		{
		}
		#endregion

		#region License info
		/// <summary>
		/// Queries the account server for the license status on a specific plugin for an account.
		/// </summary>
		/// <param name="accountGuid">The account GUID to check licences for.</param>
		/// <param name="pluginNr">The plugin number to check.</param>
		/// <returns>True if the account has a valid license for the plugin, otherwise false.</returns>
		/// <remarks>This method can be safely called from plugins and from remoting endpoints</remarks>
		public bool HasLicenceForPlugin(string accountGuid, int pluginNr)
		{
			// A group id of -1 from the mapper means the account has no group and is reported as a
			// 404 with the account-not-found support code.
			int? groupId = LegacyMapper.GetAccountGroupId(accountGuid);
			if (groupId == -1)
				throw new HttpException(404, "BackupGroup not found for account " + accountGuid, (int) SupportError.AccountNotFound);

			return GroupManager.HasLicenceForPluginNr((int) groupId, pluginNr);
		}
		#endregion

		#region Account Info
		public ClientResponse GetAccountInfo(CallContext callContext, string accountGuid, UserAgentInfo agentInfo)
		{
			// The record is loaded by GUID, and IsNew being true means no row matched, which is
			// reported as a 404.
			var acc = new BackupAccountInfoX(BackupAccountInfo.Columns.Guid, accountGuid);
			if (acc.IsNew)
				throw new HttpException(404, "BackupAccount not found for account " + accountGuid,
					(int)SupportError.AccountNotFound);

			// A null BackupOperator flag counts as false, so only an explicit true selects the
			// backup-operator log message.
			if (agentInfo.BackupOperator != null && agentInfo.BackupOperator.Value)
			{
				SPUtils.LogMessage(_logger, LogLevel.Info, Globals.BaseSettings.BackupColor,
					acc.BackupGroup,
					accountGuid, acc.AccountName,
					Resources.Backup_client_x_request_from_y_BO,
					TaskLogContextKeys.Account, callContext.RemoteAddress,
					agentInfo.ClientType.ConvertToString(), agentInfo.VersionString, 0, agentInfo.BrandId, agentInfo.OS);
			}
			else
			{
				SPUtils.LogMessage(_logger, LogLevel.Info, Globals.BaseSettings.BackupColor,
					acc.BackupGroup,
					accountGuid,
					acc.AccountName, Resources.Backup_client_x_request_from_y, TaskLogContextKeys.Account,
					callContext.RemoteAddress, agentInfo.ClientType.ConvertToString(),
					agentInfo.VersionString, 0, agentInfo.BrandId, agentInfo.OS);
			}

			// Agent info is stored only for callers that report the product name BackupClient.
			if (!agentInfo.ProductName.IsNullOrEmpty() && agentInfo.ProductName.SameText("BackupClient"))
			{
				// Do not update clientinfo when it's the CAP calling us (IPSec is enabled)
				if (agentInfo.ClientType != ClientType.Java || !(acc.Generation < 3) || agentInfo.Generation != 3)
				{
					agentInfo.ClientAddress = callContext.RemoteAddress;
					AgentInfoHelper.UpdateAgentInfo(acc.Id, agentInfo);
				}
			}

			byte[] dataKey;
			// The data key is looked up using the caller's password as UTF-8 bytes, and whatever
			// the lookup leaves in dataKey is passed on to build the client response.
			if (ASDataKeyManager.TryGetDataKey(null, accountGuid, callContext.Password.ToUtf8(), out dataKey))
			{
				CryptoUtils.CalcTransportKey(new Guid(accountGuid), 0d.UnixToDateTime(), dataKey).ToBase64();
			}

			return acc.GetClientResponse(dataKey);
		}

		public string GetProfileInfo(string accountGuid)
		{
			return AccountManager.GetProfileXml(accountGuid);
		}

		public string GetGroupMessage(string accountGuid)
		{
			var acc = new BackupAccountInfoX(BackupAccountInfo.Columns.Guid, accountGuid);
			return BackupAccountHelper.BuildClientMessage(acc).ToString();
		}

		public string GetBannerPage(string accountGuid)
		{
			var info = (string)new Select(BackupAccountInfo.Columns.AdvertURL)
				.From(BackupAccountInfo.Schema)
				.Where(BackupAccountInfo.Columns.Guid).IsEqualTo(accountGuid).ExecuteScalar();

			// An AdvertURL stored as "Default" is replaced by the server-wide advert URL, and a
			// missing value becomes an empty string.
			return info.SameText("Default") ? ASGlobals.Settings.AdvertURL : info ?? string.Empty;
		}
		#endregion

		#region Update account
		public void Delete(string accountGuid)
		{
			AccountManager.DeleteAccount(accountGuid);
		}

		public bool VerifyPassword(string accountGuid, string password)
		{
			return AccountManager.VerifyPassword(accountGuid, password);
		}

		/// <summary>
		/// Only ApplicationException from the account manager is turned into a 403 with the
		/// permission-denied code; any other exception propagates unchanged.
		/// </summary>
		public void ChangePassword(string accountGuid, string oldPassword, string newPassword)
		{
			try
			{
				AccountManager.ChangePassword(accountGuid, oldPassword, newPassword);
			}
			catch (ApplicationException err)
			{
				throw new HttpException(403, err.Message, (int)SupportError.PermissionDenied);
			}
		}

		public void ChangeKey(string accountGuid, string oldKey, string newKey)
		{
			var acc = new BackupAccount(accountGuid);
			var ret = BackupAccountHelper.ChangeKey(acc, oldKey.ToUtf8(), oldKey.ToUtf8(), newKey.ToUtf8());
			// Any result other than CCodeOk becomes a 403, and the response code itself is sent as
			// the support error code.
			if (ret != SPResponseCode.CCodeOk)
				throw new HttpException(403, "Could not change account key", (int)ret);
			return;
		}
		#endregion

		#region Update

		public List<ClientUpdate> GetUpdates(CallContext callContext, string accountGuid)
		{
			var agentInfo = callContext.Request.UserAgentInfo;

			var acc = new BackupAccountInfo(BackupAccountInfo.Columns.Guid, accountGuid);

			if (acc.IsNew)
				throw new HttpException(404, "BackupAccount not found", (int)SupportError.AccountNotFound);

			//Aurora client or AutoUpdateEnabled = false or (AutoUpdateEnabled = null and account server default = false )
			if (acc.AutoUpdate == (int)AutoUpdateMode.No ||
				(acc.AutoUpdate == (int)AutoUpdateMode.Default && !ASGlobals.Settings.AutoUpdateBackupClient))
			{
				_logger.Info("Account {0} in Group {1} is not enabled for automatic updates.", acc.AccountName,
					acc.BackupGroup);
				return new List<ClientUpdate>();
			}

			// Copies the agent's self-reported details into the request the update managers use;
			// missing brand compatibility and protocol versions default to 0, and the service pack
			// is always 0.
			var clientRequest = new ClientRequest
			{
				AccountGuid = accountGuid,
				AccountName = acc.AccountName,
				GroupName = acc.BackupGroup,
				Type = agentInfo.ClientType,
				Plugins = agentInfo.Licences,
				Version = agentInfo.Version,
				InfoString = agentInfo.InfoString,
				ServicePack = 0,
				Brand = agentInfo.BrandId,
				BrandCompatibilityVersion = agentInfo.BrandCompatibilityVersion ?? 0,
				BrandVersion = agentInfo.BrandVersion,
				ProtocolVersion = agentInfo.ProtocolVer ?? 0,
				JVM = new ClientJavaVM
				{
					OS = agentInfo.OS,
					OSArchitecture = agentInfo.OSArch,
					UpdateArchitecture = agentInfo.UpdateArch,
					OSVersion = agentInfo.OSVersion,
					Provider = agentInfo.VM,
					Version = agentInfo.VMVersion,
					VersionText = agentInfo.VMVersion.ToString()
				},
				JreCompatibility = agentInfo.JavaCompatibility,
				JrePackageVersion = agentInfo.JavaPackageVersion
			};

			// Non-Java agents go to the first-generation update manager, while Java agents use
			// UpdateManager with the account's maximum client version when it parses as a Version,
			// otherwise with no limit.
			UpdateResult ret = clientRequest.Type != ClientType.Java
				? UpdateManagerGen1.GetClientUpdates(clientRequest) // old agent
				: UpdateManager.GetClientUpdates(clientRequest, null,
					Version.TryParse(acc.ClientMaxVersion, out var clientMaxVersion) ? clientMaxVersion : null ,
					Globals.BaseSettings.AllowOnlyJreBrandUpdates);

			// When no update is available the reason is logged, or an empty string if there is
			// none, and an empty list is returned.
			if (!ret.UpdateAvailable)
			{
				SPUtils.LogMessage(_logger, LogLevel.Info, Globals.BaseSettings.UpdateColor,
					acc.BackupGroup, acc.Guid, acc.AccountName, Resources.No_update_performed_x,
					ret.InfoMessage.IsNullOrEmpty() ? string.Empty : ret.InfoMessage);
				return new List<ClientUpdate>();
			}

			SPUtils.LogMessage(_logger, LogLevel.Info, Globals.BaseSettings.UpdateColor,
				acc.BackupGroup, acc.Guid, acc.AccountName, ret.InfoMessage);
			return ret.Updates;
		}
		#endregion

		#region Storage Servers

		/// <summary>
		/// Alloc's a session and returns the sessionId to the caller.
		/// The caller can use the sessionId to identify itself to the SS since the SS has
		/// access to the API.
		/// </summary>
		/// <returns></returns>
		public HttpSession CreateSession(CallContext callContext, System.TimeSpan timeToLive,
																		 HttpSessionType sessionType)
		{
			// The session manager creates the session from the call context, and the optional
			// settings below are filled in before it is saved.
			var ses = SessionManager.CreateSession(sessionType, timeToLive, callContext);

			// Restore and both backup session types are limited to the calling account and also
			// given the erasures endpoint as an alternative path.
			if (sessionType == HttpSessionType.Restore ||
				sessionType == HttpSessionType.BackupV1 || sessionType == HttpSessionType.BackupV2)
			{
				ses.AuthorisedAccounts = new List<string>
				{
					callContext.UserName
				};
				ses.AlternativeEndpoints = new List<string>
				{
					"/api/data/erasures"
				};
			}

			// The session is saved only after its account and endpoint lists are set, so the
			// stored copy already includes them.
			ses.SaveSession();
			return ses.GetDto();

		}

		public HttpSession GetSessionOnSS(CallContext callContext, string storageServer, TimeSpan sessionTtl,
																			HttpSessionType sessionType)
		{
			// A proxy to the named storage server is opened with the caller's own credentials, the
			// session is created there, and the proxy is disposed once the call returns.
			using (var serv = SPProxyFactory.Instance.GetProxy<ICommonClientApiService>(storageServer, callContext.UserName,
					 callContext.Password))
			{
				return serv.CreateSession(callContext, sessionTtl, sessionType);
			}
		}

		public HttpSession GetTunnelSessionOnSS(CallContext callContext, string storageServer, TimeSpan sessionTtl)
		{
			// Unlike the other storage server calls, the tunnel session is requested with the
			// admin account and that server's admin password, not the caller's credentials.
			using (
				var ssService = SPProxyFactory.Instance.GetProxy<IStorageServerService>(storageServer, "admin",
					ASGlobals.GetAdminPassword(storageServer)))
			{
				// The caller's name is URL-encoded because it goes into a query-style string as
				// both the account and the User value.
				var userName = WebUtility.UrlEncode(callContext.UserName);
				var ses = ssService.CreateSPSession(HttpSessionType.RemoteTunnel, sessionTtl,
					$"account={userName}&User={userName}");

				// The session created on the storage server is also registered with the local
				// session manager.
				SessionManager.AddSession(ses);

				if (ses is SPHttpTunnelSession tunnelSession)
				{
					// Client download URIs are resolved only when the storage server left them
					// empty.
					if (tunnelSession.ClientUri.IsNullOrEmpty())
					{
						UpdateManager.GetClientUpdates(tunnelSession);

						if (!tunnelSession.ClientUri.IsNullOrEmpty())
						{
							var host = "https://" + callContext.Request.Host;
							tunnelSession.ClientUri = host + tunnelSession.ClientUri;
							tunnelSession.JreUri = host + tunnelSession.JreUri;
							tunnelSession.BrandUri = host + tunnelSession.BrandUri;
						}

						SessionManager.SaveSession(tunnelSession);
					}
					// The account id is read by matching the caller's user name against the
					// account GUID column, and the tunnel request is then audited under that id.
					var accId = (int)new Select(BackupAccount.Columns.Id)
						.From(BackupAccount.Schema)
						.Where(BackupAccount.Columns.Guid)
						.IsEqualTo(callContext.UserName)
						.ExecuteScalar();

					BackupAccount.Audit(accId, null, null, null, Globals.CallContext.UserName, "RemoteTunnel");
				}
				return ses.GetDto();
			}
		}

		public void CloseSessionOnSS(CallContext callContext, string storageServer, string sessionId)
		{
			// The proxy uses the caller's credentials and is disposed after the single
			// CloseSession call.
			using (
				var serv = SPProxyFactory.Instance.GetProxy<ICommonClientApiService>(storageServer, callContext.UserName,
					callContext.Password))
				serv.CloseSession(sessionId);
		}

		public void UpdateAccountSettingsOnSS(string accountGuid)
		{
			IBackupAccount accountSettings = new BackupAccount(accountGuid);
			SPResponseCode ret = SPResponseCode.CCodeOk;

			// The helper reports success through its return value and a response code through ret;
			// a failure is ignored when offline storage servers are allowed.
			if (!BackupAccountHelper.UpdateAccountSettingsOnSS(BackupAccountHelper.GetAccountInfo(accountGuid), ref accountSettings,
					ref ret))
				if (!ASGlobals.Settings.AllowOfflineSS)
				{
					// When the helper failed but left the code at CCodeOk, the not-available code
					// is used so the 503 always carries a failure code.
					if (ret == SPResponseCode.CCodeOk)
						ret = SPResponseCode.CCodeSSNotAvailable;

					throw new HttpException(503, "StorageServer not available.", (int)ret);
				}
		}
		#endregion

		#region Update Account from Profile

		/// <summary>
		/// Only the "enabled" and "backupenabled" keys are acted on, matched with the dictionary's
		/// own comparer; other keys are ignored, and the result is always true.
		/// </summary>
		public bool UpdateAccount(string accountGuid, Dictionary<string, string> settings)
		{
			if (settings.ContainsKey("enabled"))
			{
				// The string value is converted with ToBool and passed to the event helper.
				var enabled = settings["enabled"].ToBool();
				AccountEventHelper.SetAccountEnabled(accountGuid, enabled);
			}

			if (settings.ContainsKey("backupenabled"))
			{
				var backupenabled = settings["backupenabled"].ToBool();
				AccountEventHelper.SetBackupEnabled(accountGuid, backupenabled);
			}

			return true;
		}
		#endregion

		#region Backup and Restore Analysis (Account Monitor)
		public BackupAnalysisGen3 GetBackupAnalysis(string accountGuid, DateTime? backupDate)
		{
			// Both a missing account and a missing analysis for the given date are reported as 404
			// with the account-not-found support code.
			int? accId = LegacyMapper.GetAccountId(accountGuid);
			if (!accId.HasValue)
			{
				throw new HttpException(404, "Account with GUID {0} does not exist".FormatWith(accountGuid),
					(int)SupportError.AccountNotFound);
			}

			var dto = AccountManager.GetBackupAnalysis(accId.Value, backupDate);
			if (dto == null)
			{
				throw new HttpException(404,
					"BackupAnalysis for account GUID {0} and backup date {1} does not exist".FormatWith(
						accountGuid, backupDate),
					(int)SupportError.AccountNotFound);
			}
			return dto;
		}

		public RestoreAnalysis GetRestoreAnalysis(string accountGuid, DateTime? restoreDate)
		{
			int? accId = LegacyMapper.GetAccountId(accountGuid);

			if (!accId.HasValue)
			{
				throw new HttpException(404, "Account with GUID {0} does not exist".FormatWith(accountGuid),
					(int)SupportError.AccountNotFound);
			}

			// The setting chooses between stored restore analyses and restore data derived from
			// backup analyses.
			RestoreAnalysis dto = ASGlobals.Settings.UseRestoreAnalysis
				? AccountManager.GetRestoreAnalysis(accId.Value, restoreDate)
				: AccountManager.GetRestoreAnalysisFromBackupAnalysis(accId.Value, restoreDate);

			if (dto == null)
			{
				throw new HttpException(404,
					"RestoreAnalysis for account GUID {0} and date {1} does not exist".FormatWith(
						accountGuid, restoreDate), (int)SupportError.AccountNotFound);
			}

			return dto;
		}

		public int? ClientProtocolVersion(string accountGuid)
		{
			return AccountManager.ClientProtocolVersion(accountGuid);
		}

		public IList<ServerInfoResponse> GetServerInfo(string accountGuid, bool isSecure)
		{
			// The assigned storage server always comes first in the result, followed by any
			// mirrors, all using the same scheme picked from isSecure.
			var server = AccountManager.GetStorageServerForAccount(accountGuid);

			var protocol = isSecure ? "https" : "http";

			var result = new List<ServerInfoResponse>
			{
				new ServerInfoResponse
				{
					BaseUrl = $"{protocol}://{server.ServerIpPort}/"
				}
			};
			// Request the assigned server plus all mirrors

			try
			{
				var mirrors = AccountManager.GetMirrorServersRecursive(server.ServerId);
				if(mirrors.Any())
				{
					result.AddRange(mirrors.Select(x => new ServerInfoResponse
					{
						BaseUrl = $"{protocol}://{x.Ip}:{x.Port}/",
					}));
				}
				else
				{
					_logger.Debug("No mirror server found for account {0}", accountGuid);
				}
			}
			catch (Exception ex)
			{
				_logger.Debug(ex, "Could not load mirror server found for account {0}", accountGuid);
			}

			return result;
		}

		private void QueueEvent(BaseEventArgs eventArgs)
		{
			try
			{
				// The name starts with the event's creation time down to the microsecond, so names
				// sort in time order within a century; the random GUID keeps two events with the
				// same timestamp and type from colliding.
				eventArgs.FileName =
					$"{eventArgs.CreateTime:yyMMddHHmmssffffff}{Guid.NewGuid()}.{eventArgs.GetType().FullName}";
				using (var fileStream = Renvinex.Utilities.Storage.CreateFile(ASGlobals.Settings.EventQueuePath.CombinePath(eventArgs.FileName)))
					fileStream.Serialize(eventArgs);

				_logger.Trace("Event {0} was queued in the event queue", eventArgs.FileName);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Could not queue event {0}", eventArgs.FileName);
			}
		}

		#endregion

		#region Account Monitor 4 and RUMM Agent 1.0 Functions
		public string GetScanQueries(string accountGuid, UserAgentInfo userAgentInfo)
		{
			return _queryStore.GetScanQueries(accountGuid, userAgentInfo);
		}

		public IList<FeatureUsageResponse> GetFeatureUsage(string accountGuid)
		{
			int? accountId = LegacyMapper.GetAccountId(accountGuid);
			if (!accountId.HasValue)
			{
				throw new HttpException(404, "Account with GUID {0} does not exist".FormatWith(accountGuid),
					(int)SupportError.AccountNotFound);
			}

			// The column order in this select sets the reader ordinals used below: 0 is the
			// licence number, 1 the description and 2 the last-used date.
			var reader = new Select(Plugin.Columns.LicenceNr, Plugin.Columns.Description, BackupAccountFeature.Columns.LastUsedDate)
				.From(BackupAccountFeature.Schema)
				.InnerJoin(Plugin.IdColumn, BackupAccountFeature.PluginIdColumn)
				.Where(BackupAccountFeature.Columns.AccountId).IsEqualTo(accountId).ExecuteReader();

			var result = new List<FeatureUsageResponse>();
			// The using block disposes the reader after the loop, including when reading throws.
			using (reader)
			{
				while (reader.Read())
				{
					result.Add(new FeatureUsageResponse
					{
						PluginNr = reader.GetInt32(0),
						Feature = reader.GetString(1),
						LastUsedDate = reader.GetDateTime(2)
					});
				}
			}
			return result;
		}

		public void SetBackupAnalysis(string accountGuid, BackupAnalysisGen3 backupAnalysis)
		{
			// Client address and user agent come from the ambient call context rather than from a
			// parameter.
			CallContext context = Globals.CallContext;
			var eventArgs = new BackupAnalysisEventArgs
			{
				AccountGuid = accountGuid,
				BackupDate = backupAnalysis.BackupDate,
				Duration = new TimeSpan(0, 0, (int)backupAnalysis.BackupDuration),
				TransferSize = backupAnalysis.TransferSize,
				BackupType = backupAnalysis.BackupType,
				AnalysisType = backupAnalysis.AnalysisType,
				SelectedSize = backupAnalysis.SelectedSize,
				SelectedCount = backupAnalysis.SelectedCount,
				Message = backupAnalysis.Message,
				AnalysisInfo = backupAnalysis.AnalysisInfo,
				ClientAddress = context.RemoteAddress,
				UserAgent = context.Request.UserAgent
			};

			AccountEventHelper.UpdateBackupAnalysis(eventArgs);
		}

		public void ProcessScanAnalysis(string accountGuid, ScanAnalysis analysis)
		{
			CallContext context = Globals.CallContext;

			var eventArgs = new ScanAnalysisEventArgs(true)
			{
				AccountGuid = accountGuid,
				ScanDate = analysis.ScanDate,
				AnalysisType = analysis.AnalysisType,
				Duration = TimeSpan.FromSeconds(analysis.Duration),
				Message = analysis.Message,
				SchemaVersion = analysis.SchemaVersion,
				AnalysisInfo = analysis.AnalysisInfo,
				ClientAddress = context.RemoteAddress,
				UserAgent = context.Request.UserAgent
			};

			AccountEventHelper.SaveScanAnalysis(eventArgs);
		}

		public void ProcessScanQueryResult(string accountGuid, ScanQueryResult scanResult)
		{
			// Scan query results are the only reports here that go to the file-based event queue
			// instead of the account event helper.
			var queueEvent = new ScanQueryResultEventArgs(true)
			{
				AccountGuid = accountGuid,
				ScanDate = scanResult.ScanDate,
				QueryId = scanResult.QueryId,
				ResultType = scanResult.ResultType,
				Duration = TimeSpan.FromSeconds(scanResult.Duration),
				Result = scanResult.Result,
			};
			QueueEvent(queueEvent);
		}

		public void SetRestoreAnalysis(string accountGuid, DateTime? restoreDate, RestoreAnalysis restoreAnalysis)
		{
			// A restore date passed by the caller replaces the one inside the analysis object
			// before the event is built.
			if (restoreDate != null)
				restoreAnalysis.RestoreDate = restoreDate.Value;

			CallContext context = Globals.CallContext;
			var eventArgs = new RestoreEventArgs
			{
				AccountGuid = accountGuid,
				CreateTime = restoreAnalysis.RestoreDate,
				Duration = new TimeSpan(0, 0, (int)restoreAnalysis.Duration),
				ClientAddress = context.RemoteAddress,
				FilesSending = restoreAnalysis.RestoredCount,
				SizeSending = restoreAnalysis.RestoredSize,
				RestoreType = (int)restoreAnalysis.RestoreType,
				RestoreCompleted = (restoreAnalysis.AnalysisType == AnalysisSuccess.Success),
				BytesSentPerSec = restoreAnalysis.BytesPerSecond,
				Message = restoreAnalysis.Message,
				AnalysisInfo = restoreAnalysis.AnalysisInfo,
				UserAgent = context.Request.UserAgent
			};
			AccountEventHelper.RestoreCompleted(eventArgs);
		}
		#endregion

		public bool CloseSession(string sessionId)
		{
			// The session manager stores sessions by name, so the id is converted to a name before
			// deletion.
			return SessionManager.DeleteSession(SPHttpSession.GetSessionNameFromId(sessionId));
		}

		public Dictionary<string, string> ParseClientProfile(string xml)
		{
			// Null or empty XML gives an empty dictionary instead of a parse error.
			if (string.IsNullOrEmpty(xml))
				return new Dictionary<string, string>();
			var xdoc = new XmlDocument();
			xdoc.LoadXml(xml);

			var res = new Dictionary<string, string>();

			// Values sit three element levels down: the root, its setting groups, then value
			// elements; for example Root/Settings/Value with Name="a" and text "1" yields "a"
			// mapped to "1".
			foreach (var xSetting in xdoc.ChildNodes.OfType<XmlElement>().SelectMany(xProfiledSettings =>
				xProfiledSettings.ChildNodes.OfType<XmlElement>()))
			{
				foreach (var xVal in xSetting.ChildNodes.Cast<XmlElement>())
				{
					var name = xVal.GetAttribute("Name");
					var val = xVal.InnerText;
					// Dictionary.Add throws on a repeated Name, so a profile that repeats a
					// setting name makes the whole parse fail.
					res.Add(name, val);
				}
			}
			return res;
		}
	}
}
