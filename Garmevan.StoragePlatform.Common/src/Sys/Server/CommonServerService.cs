/*
 * Exposes server-wide administrative operations: sessions, instrumentation settings, the admin
 * password, disk space and telemetry, server backups, and the update-file lists that clients and
 * agents sync against. Most calls forward to helpers passed in as Lazy values, so each helper is
 * only created the first time a property reads it. Settings come from the shared
 * Globals.BaseSettings, so changes made here are visible to the rest of the process. When
 * CommsTestFlag is set, ChangeAdminPassword and SaveCertificate return canned results and make no
 * changes, so a round-trip test can call them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Resources = Garmevan.StoragePlatform.Common.Properties.Resources;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.Common.Web;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using NLog;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities;
using System.Linq;

namespace Garmevan.StoragePlatform.Common.Sys.Server
{
	/// <summary>
	/// Both the instance operations behind ICommonServerService and the static update-file helpers
	/// live here; the handler routes HTTP requests into them.
	/// </summary>
	public class CommonServerService : ICommonServerService, IDisposable
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Each helper is wrapped in Lazy and read only through the matching protected property, so
		/// it is resolved on first use rather than at construction.
		/// </summary>
		private readonly Lazy<ISPSessionManager> _sessionManager;
		private readonly Lazy<ISPTelemetryHelper> _telemetryHelper;
		private readonly Lazy<ISPPasswordHelper> _passwordHelper;
		private readonly Lazy<ISPServersHelper> _serversHelper;
		private readonly Lazy<ISPServerBackupHelper> _serverBackupHelper;

		protected ISPSessionManager SessionManager => _sessionManager.Value;
		protected ISPTelemetryHelper TelemetryHelper => _telemetryHelper.Value;
		protected ISPPasswordHelper PasswordHelper => _passwordHelper.Value;
		protected ISPServersHelper ServersHelper => _serversHelper.Value;
		protected ISPServerBackupHelper ServerBackupHelper => _serverBackupHelper.Value;


		public void SaveSession(SPHttpSession session)
		{
			SessionManager.SaveSession(session);
		}

		/// <summary>
		/// The keys that this server hands to a new server; the servers that hold keys override it.
		/// </summary>
		public virtual Dictionary<string, byte[]> GetKeys(CallContext callContext)
		{
			return new Dictionary<string, byte[]>();
		}



		public CommonServerService(Lazy<ISPSessionManager> sessionManager, Lazy<ISPTelemetryHelper> telemetryHelper, Lazy<ISPPasswordHelper> passwordHelper, Lazy<ISPServersHelper> serversHelper, Lazy<ISPServerBackupHelper> serverBackupHelper)
		{
			_sessionManager = sessionManager;
			_telemetryHelper = telemetryHelper;
			_passwordHelper = passwordHelper;
			_serversHelper = serversHelper;
			_serverBackupHelper = serverBackupHelper;
		}

		/// <summary>
		/// Set and cleared by CommonServerServiceHandler.CommsTest; while it is true, the password
		/// and certificate calls only check their test inputs.
		/// </summary>
		public bool CommsTestFlag { get; set; }

		#region ICommonServerService Members

		public virtual string GetServerGuid()
		{
			return Globals.BaseSettings.ServerGuid;
		}

		/// <summary>
		/// Only keys present in config overwrite settings; absent keys leave the current values as
		/// they are. Telemetry is reconfigured once, after all the keys have been applied, so it
		/// sees the combined result.
		/// </summary>
		public void SetInstrumentationConfig(Dictionary<string, string> config)
		{
			var settings = Globals.BaseSettings;
			if (config.TryGetValue("PlatformID", out var config_value))
			{
				settings.PlatformID = config_value;
			}
			if (config.TryGetValue("CustomInstrumentationKey", out config_value))
			{
				settings.CustomInstrumentationKey = config_value;
			}
			if (config.TryGetValue("InstrumentationKey", out config_value))
			{
				settings.InstrumentationKey = config_value;
			}
			if (config.TryGetValue("InstrumentationAuthApiKey", out config_value))
			{
				settings.InstrumentationAuthApiKey = config_value;
			}
			if (config.TryGetValue("InstrumentationEnabled", out config_value))
			{
				settings.InstrumentationEnabled = Conversion.ToBool(config_value, true);
			}
			if (config.TryGetValue("ClientInstrumentationEnabled", out config_value))
			{
				settings.ClientInstrumentationEnabled = Conversion.ToBool(config_value, true);
			}
			SPService.UpdateTelemetryConfiguration(settings, SPService.TelemetryConfiguration);
		}

		public Version GetServerVersion()
		{
			return Globals.Version;
		}

		public bool ChangeAdminPassword(string newPassword)
		{
			// In test mode nothing is changed: the input "throw" raises an exception with the
			// message "PASSED", and otherwise only an empty password returns true.
			if (CommsTestFlag)
			{
				if (newPassword == "throw")
				{
					throw new Exception("PASSED");
				}
				return newPassword.IsNullOrEmpty();
			}
			return PasswordHelper.ChangeAdminPassword(newPassword);
		}

		public List<BaseServerProperties> ChildServers()
		{
			return ServersHelper.ChildServers();
		}

		public void GetDiskSpace(out long total, out long free)
		{
			TelemetryHelper.GetDiskSpace(out total, out free);
		}

		public virtual Telemetry GetTelemetry(bool allowStats)
		{
			return TelemetryHelper.GetTelemetry(allowStats);
		}

		/// <summary>
		/// Hands the stream to the backup helper and returns a null transaction; the ref argument
		/// is not reassigned.
		/// </summary>
		public ITransaction StoreFilesFromSegments(ref Stream segments)
		{
			ServerBackupHelper.StoreFilesFromSegments(segments);
			return null;
		}

		public Stream RetrieveServerBackup(CallContext callContext, string fileName)
		{
			// An empty name falls back to "<remote address>.ServerBackup.bak" for the calling
			// client.
			if (string.IsNullOrEmpty(fileName))
			{
				fileName = callContext.RemoteAddress + ".ServerBackup.bak";
			}

			_logger.Info("Sending server backup file {0} to {1}", fileName, callContext.RemoteAddress);

			var localizedFilePath = Conversion.LocalizeSeparators(fileName);
			// Separators are normalized first, so a parent-directory step is rejected whichever
			// slash the caller used.
			if (localizedFilePath.Contains(".." + Path.DirectorySeparatorChar))
			{
				throw new InvalidOperationException("Invalid path specified " + fileName);
			}

			// Matching is by case-insensitive suffix, and the newest match by LastWriteTimeUtc
			// wins. For example, "a.bak" matches both "x_a.bak" and "a.bak", and the most recently
			// written of the two is returned.
			var file = Storage.FileSystem.GetEntries(Globals.BaseSettings.ServerBackupPath).Where(file => file.Name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)).MaxItem(file => file.LastWriteTimeUtc);

			if (file == null)
			{
				throw new FileNotFoundException("File not found", fileName);
			}

			// The caller owns the returned stream and must dispose it.
			return Storage.ReadUncachedFile(file.FullPath);
		}

		public bool SaveCertificate(string filename, byte[] p12File)
		{
			// The test passes only when both the file name and the UTF-8 content equal
			// "commstest".
			if (CommsTestFlag)
			{
				return filename.Equals("commstest") && Conversion.FromUtf8(p12File).Equals("commstest");
			}
			return ServerCertificateHelper.SaveCertificate(filename, p12File);
		}

		public string CreateSession(string type = null, TimeSpan timeSpan = default(TimeSpan))
		{
			// A null, empty or unrecognized type name (compared ignoring case) falls back to a
			// OnceOff session.
			if (!Enum.TryParse(type, true, out HttpSessionType parsedSessionType))
			{
				parsedSessionType = HttpSessionType.OnceOff;
			}

			return CreateSPSession(parsedSessionType, timeSpan).Id.ToString();
		}

		public virtual SPHttpSession CreateSPSession(HttpSessionType sessionType = HttpSessionType.OnceOff, TimeSpan timeSpan = default(TimeSpan), string extraParams = null)
		{
			// RemoteClient and Search sessions always last one hour, whatever span is passed. For
			// any other type, a zero span means the configured ReceiveTimeout in milliseconds.
			if (sessionType == HttpSessionType.RemoteClient || sessionType == HttpSessionType.Search)
			{
				timeSpan = TimeSpan.FromHours(1);
			}
			else if (timeSpan == default(TimeSpan))
			{
				timeSpan = TimeSpan.FromMilliseconds(Globals.BaseSettings.ReceiveTimeout);
			}

			// Uses the ambient Globals.CallContext, so this must run on a request thread where
			// that context is set.
			var session = SessionManager.CreateSession(sessionType, timeSpan, Globals.CallContext);

			// Tunnel sessions get a fixed resource and blank credentials. Their context is the
			// "User" query parameter if present, otherwise the caller's user name.
			if (sessionType == HttpSessionType.RemoteTunnel)
			{
				session.Resource = "/api/agents/session";
				session.UserName = string.Empty;
				session.Password = string.Empty;
				session.Context = Globals.CallContext.Request.QueryParams.GetValueOrDefault("User", Globals.CallContext.UserName);
			}

			return session;
		}

		public DateTime TouchSession(string sessionId)
		{
			// Throws KeyNotFoundException for an unknown id; the handler turns that into a 404.
			if (!SessionManager.TryGetSession(sessionId, out var session))
			{
				throw new KeyNotFoundException("SessionId not found");
			}
			return session.Expire;
		}

		public bool DeleteSession(string sessionId)
		{
			// The id is converted to the session name before the session manager looks it up.
			return SessionManager.DeleteSession(SPHttpSession.GetSessionNameFromId(sessionId));
		}

		public void DeleteUpdateFileList(SyncType syncType, List<string> list)
		{
			DeleteUpdateFiles(syncType, list);
		}

		public List<string> GetUpdateFileList(SyncType syncType)
		{
			return GetUpdateFiles(syncType);
		}
		#endregion

		public static void DeleteUpdateFiles(SyncType syncType, List<string> list)
		{
			string updatePath;
			// Client, and any value not listed, uses UpdateSearchPath; only Agent uses
			// SPUpdateSearchPath.
			switch (syncType)
			{
				case SyncType.Client:
				default: updatePath = Globals.BaseSettings.UpdateSearchPath; break;
				case SyncType.Agent: updatePath = Globals.BaseSettings.SPUpdateSearchPath; break;
			}
			foreach (var item in list)
			{
				// Items are checked one at a time, so items before a rejected one have already
				// been deleted when the exception is thrown.
				if (item.Contains(".."))
				{
					throw new ArgumentException(Resources.The_path_x_is_invalid, item);
				}
				// Each item is split on the platform separator and rebuilt under the update root.
				// Files that do not exist are skipped without error.
				var sourceFileName = Formatting.CombinePaths(updatePath, item.Split(Path.DirectorySeparatorChar));
				if (File.Exists(sourceFileName))
				{
					_logger.Debug("Synchronising update folder. Deleting {0}", sourceFileName);
					Storage.DeleteFile(sourceFileName, false);
				}
			}
		}
		/// <summary>
		/// Returned entries are FullPath with the update root cut off the front, so they are
		/// relative names that DeleteUpdateFiles can rebuild under the same root.
		/// </summary>
		public static List<string> GetUpdateFiles(SyncType syncType)
		{
			string updatePath;
			switch (syncType)
			{
				case SyncType.Client:
				default:

					updatePath = Globals.BaseSettings.UpdateSearchPath;
					var clientPath = Formatting.CombinePath(updatePath, "client");
					var list = new List<string>();

					// Client updates are .zip, .jar and .json files under client, plus .zip files
					// only under brand and java.
					list.AddRange(Storage.FileSystem.GetEntries(clientPath, ReturnDirectories.None, SearchOption.AllDirectories).Where(file => file.ExtensionIs(".zip") || file.ExtensionIs(".jar") || file.ExtensionIs(".json")).Select(file => file.FullPath.Substring(updatePath.Length)));
					var brandPath = Formatting.CombinePath(updatePath, "brand");

					list.AddRange(Storage.FileSystem.GetEntries(brandPath, ReturnDirectories.None, SearchOption.AllDirectories).Where(file => file.ExtensionIs(".zip")).Select(file => file.FullPath.Substring(updatePath.Length)));

					var jrePath = Formatting.CombinePath(updatePath, "java");
					list.AddRange(Storage.FileSystem.GetEntries(jrePath, ReturnDirectories.None, SearchOption.AllDirectories).Where(file => file.ExtensionIs(".zip")).Select(file => file.FullPath.Substring(updatePath.Length)));

					return list;
				case SyncType.Agent:
					updatePath = Globals.BaseSettings.SPUpdateSearchPath;
					var agentsPath = Formatting.CombinePath(updatePath, "Agents");
					// For agents, every file under Agents is listed except .tmp files.
					return Storage.FileSystem.GetEntries(agentsPath, ReturnDirectories.None, SearchOption.AllDirectories).Where(file => !file.ExtensionIs(".tmp")).Select(file => file.FullPath.Substring(updatePath.Length)).ToList();
			}
		}
		public void Dispose()
		{
		}
	}
}
