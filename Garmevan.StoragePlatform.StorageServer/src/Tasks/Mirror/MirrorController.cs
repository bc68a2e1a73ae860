/*
 * Copies this server's storage accounts, and optionally its server backup files, to the configured
 * mirror server as a background task. Execute logs in under a fixed system name, collects account
 * GUIDs, checks the mirror's upgrade status, certificate and protocol versions, then pushes each
 * account's settings. While doing so it sorts mirror-enabled accounts into two priority lists by
 * generation. It then runs an index pass and a data pass per generation through DoMirrorTask, and
 * finally DoCopyTasks for accounts that have no cached data key. The proxy connections are shared
 * through fields: each sync helper receives them and hands back its own. The mirror window end
 * (stopTime) and the throttle schedule are reloaded at most once a minute through the
 * GetNewMaxBytesPerSecond callback.
 */
namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Net.Sockets;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;
	using Garmevan.StoragePlatform.Comm.Sys.Accounts;
	using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
	using Garmevan.StoragePlatform.Common;
	using Garmevan.StoragePlatform.Common.Enums;
	using Garmevan.StoragePlatform.Common.Events;
	using Garmevan.StoragePlatform.Common.Exceptions;
	using Garmevan.StoragePlatform.Common.Interface;
	using Garmevan.StoragePlatform.Common.Sys.Server;
	using Garmevan.StoragePlatform.StorageServer.Interface;
	using Garmevan.StoragePlatform.StorageServer.Properties;
	using Garmevan.StoragePlatform.StorageServer.Structs;
	using Garmevan.StoragePlatform.StorageServer.Sys.Server;
	using Microsoft.ApplicationInsights;
	using NLog;
	using Renvinex.Utilities.Collections;
	using Renvinex.Utilities.Cryptography;
	using Renvinex.Utilities.FileSystem;
	using Renvinex.Utilities.Settings;
	using static Renvinex.Utilities.Storage;
using Renvinex.Utilities;
	using Renvinex.Utilities.Streams;
	using Renvinex.Utilities.Strings;

	public class MirrorController : BackgroundTask
	{
		/// <summary>
		/// Set as AccountGuid before AccountLogin in Execute, so the activity login is made under
		/// this fixed name rather than a real account GUID.
		/// </summary>
		internal const string LOGIN_ACCOUNT = "<System>_Mirror";

		#region Private Fields

		/// <summary>
		/// Taken once at construction in UTC. It becomes LastMirrorTime in Dispose, is the base for
		/// the summary Duration, and is the reference point for the 24-hour age test before copy
		/// tasks.
		/// </summary>
		private readonly DateTime startTime = DateTime.UtcNow;
		/// <summary>
		/// Restarted at each full evaluation in GetNewMaxBytesPerSecond, so the schedule is looked
		/// up at most once per second per caller.
		/// </summary>
		private readonly Stopwatch throttleTimer = new Stopwatch();

		/// <summary>
		/// Key is the four-digit inverted priority followed by the GUID, so ascending order gives
		/// highest priority first; the value is the bare GUID. This list holds accounts with
		/// Generation below 3.
		/// </summary>
		private SortedList<string, string> accountsPriorityGen1;
		/// <summary>
		/// Same key scheme as the Gen1 list, for accounts with Generation 3 or above; both lists
		/// shrink through DontMirrorAccount while passes run.
		/// </summary>
		private SortedList<string, string> accountsPriorityGen3;
		private string catchupDir;
		/// <summary>
		/// Totals added up from server backups and every sync helper, reported in the final log
		/// line and the summary event.
		/// </summary>
		private long dataSent;
		private long filesSent;
		/// <summary>
		/// Filled from the "Filter" task parameter. Given "Settings.Region=EU", it ends as
		/// "Region", with filterSettingsFile "Settings" and filterValue "EU".
		/// </summary>
		private string filterKey;
		private string filterSettingsFile = "LocalSettings";
		private string filterValue;
		/// <summary>
		/// Last MirrorScheduleStop that RefreshStopTime worked from; the window end is only
		/// recomputed when that setting differs.
		/// </summary>
		private TimeSpan? lastStopValue;
		private bool mirrorCatchup;
		/// <summary>
		/// Local time at which the mirror window closes, or DateTime.MaxValue when start and stop
		/// are equal. Passes and retry waits stop once DateTime.Now reaches it.
		/// </summary>
		private DateTime stopTime;
		/// <summary>
		/// Backs Hidden. It is true while mirroring and false only during the visible wait between
		/// retry rounds.
		/// </summary>
		private bool taskActivityIsHidden;
		/// <summary>
		/// Minute-of-hour (0–59) of the last reload, so a change of minute triggers one reload of
		/// the stop time and limits.
		/// </summary>
		private int throttleLastMinute;
		/// <summary>
		/// Accounts still in the retry dictionary when a DoMirrorTask call finishes normally; its
		/// size decides whether Dispose logs warnings.
		/// </summary>
		private HashSet<string> failedAccounts = new HashSet<string>();

		/// <summary>
		/// Indexed by DayOfWeek (0 is Sunday). Each entry holds one speed-limit index per equal
		/// slice of the day.
		/// </summary>
		private List<int>[] throttleSpeedLimitSchedule;
		private List<int> throttleSpeedLimits;

		#endregion Private Fields

		#region Exposed IService execution

		/// <summary>
		/// The connections below are opened in Execute, handed to each sync helper, replaced by
		/// whatever the helper holds afterwards, and released by DisposeConnections.
		/// </summary>
		private ISSDataService mirrorDataService;
		private ISSDataService inSecureDataService;
		private ISSAccountService mirrorAccountService;

		private ISSEventManager eventManager;

		/// <summary>
		/// Created from ssFactory on first use and reused afterwards.
		/// </summary>
		private ISSEventManager EventManager => this.eventManager
													   ?? (this.eventManager =
															   this.ssFactory.CreateEventManager());

		private IAccountManager accountManager;

		/// <summary>
		/// Lazily created like EventManager; used to map account GUIDs to their folders.
		/// </summary>
		private IAccountManager AccountManager => this.accountManager
													   ?? (this.accountManager =
															   this.ssFactory.CreateAccountManager());

		#endregion Exposed IService execution

		#region Construction & Destruction

		/// <summary>
		/// Marks mirroring as globally active, forbids a second Mirror task from running alongside,
		/// and loads the throttle limits so a helper's first callback already has a schedule.
		/// </summary>
		public MirrorController(FileStream taskFile) : base(taskFile)
		{
			this.activityType = ActivityType.Mirror;
			this.skipAfterTaskScripts = true;

			this.LogContext["color"] = Globals.BaseSettings.MirrorColor;
			SSGlobals.IsMirrorActive = true;
			this.ProhibitedConcurrentTasks.Add(ActivityType.Mirror);

			this.LoadThrottleLimits();
		}

		/// <summary>
		/// Closes any open proxies first, then reports the outcome. LastMirrorTime is updated only
		/// when isTaskDone was set, so the early returns in Execute leave the previous time in
		/// place.
		/// </summary>
		public override void Dispose()
		{
			this.DisposeConnections();
			SSGlobals.IsMirrorActive = false;

			if (this.isTaskDone)
			{
				if (this.failedAccounts.Count > 0)
				{
					this.LogWarn("Failed to mirror {0} accounts.", this.failedAccounts.Count);
					this.LogWarn("Mirror task completed with warnings.");
				}
				else
				{
					LogInfo(Resources.Mirror_done);
				}
				SSGlobals.Settings.LastMirrorTime = this.startTime;
			}
			else
			{
				LogInfo(Resources.Mirror_failed_or_was_canceled);
			}

			this.accountSettings = null;
			base.Dispose();
		}

		#endregion Construction & Destruction

		#region Execution

		public override bool Hidden => this.taskActivityIsHidden;
		protected override string LoggerName => "MirrorSend";

		public override void Execute()
		{
			this.StartTelemetryOperation("Controller (v1)", "Mirror");

			// Hidden while logged in; DoMirrorTask only unhides the task while it waits between
			// retry rounds.
			this.taskActivityIsHidden = true;
			this.AccountGuid = LOGIN_ACCOUNT;
			// A false result means a mirror or mirror restore already holds the activity; the task
			// ends with isTaskDone still false.
			if (!this.activityManager.AccountLogin(this.activityType, this))
			{
				LogInfo(Resources.Mirror_or_Mirror_Restore_already_in_progress);
				TaskMessage = Resources.Mirror_or_Mirror_Restore_already_in_progress;
				return;
			}

			// Catch-up mode needs a CatchupDir parameter. The directory is created here and later
			// given to each sync helper. This mode can also turn off the data-key requirement for
			// the data passes.
			if (this.taskParams.ContainsKey("MirrorStartType") && this.taskParams["MirrorStartType"] == "MirrorCatchup")
			{
				if (!this.taskParams.TryGetValue("CatchupDir", out this.catchupDir))
					throw new Exception(Resources.Mirror_catch_up_target_directory_not_specified);

				Directory.CreateDirectory(this.catchupDir);
				this.mirrorCatchup = true;
				LogInfo(Resources.Starting_mirror_catch_up_Target_directory_x, this.catchupDir);
			}
			else
				LogInfo(Resources.Mirror_started_for_Mirror_Account_0, SSGlobals.Settings.MirrorUser);

			List<string> accountGuids;
			// The filter value is split on '=' and only the first two parts are used, so "a=b=c"
			// filters key "a" by "b". With no '=' the key stays set but filterValue stays null. In
			// that case no account is filtered, yet the server backup step is still skipped
			// because filterKey is not empty.
			if (this.taskParams.TryGetValue("Filter", out this.filterKey))
			{
				string[] parts = this.filterKey.Split('=');
				if (parts.Length > 1)
				{
					this.filterKey = parts[0];
					this.filterValue = parts[1];
					LogInfo(Resources.Only_mirror_accounts_that_x_starts_with_y, this.filterKey, this.filterValue);
					// A dotted key names the settings file to read. Only "Settings" selects
					// Settings.txt; any other prefix, and the default, read LocalSettings.
					if (this.filterKey.Contains("."))
					{
						parts = this.filterKey.Split('.');
						this.filterSettingsFile = parts[0];
						this.filterKey = parts[1];
					}
				}
			}

			// A single account is mirrored only when the parameter parses as a GUID. Otherwise
			// every storage volume is scanned.
			if (this.taskParams.TryGetValue("AccountGuid", out string singleAccount) &&
				singleAccount.IsGuid())
			{
				accountGuids = new List<string>(1) { singleAccount };
			}
			else
			{
				LogDebug("Getting account folders");
				accountGuids = new List<string>();
				foreach (string dataVolumePath in SSGlobals.Settings.StorageVolumes)
				{
					// Only directories directly under the volume root whose names are GUIDs count
					// as accounts.
					IEnumerable<FileInformation> entries = FileSystem.GetEntries(dataVolumePath,
																				 ReturnDirectories.Subdirectories,
																				 SearchOption.TopDirectoryOnly,
																				 dir => dir.IsDirectory && dir.Name.IsGuid());

					accountGuids.AddRange(entries.Select(entry => entry.Name));
				}
			}

			// With nothing to mirror the run counts as done, so Dispose logs success and records
			// LastMirrorTime.
			if (accountGuids.Count == 0)
			{
				LogInfo(Resources.There_are_no_accounts_to_mirror);
				this.isTaskDone = true;
				return;
			}
			// From here, any early return leaves the task marked not done, and Dispose reports it
			// as failed or canceled.
			this.isTaskDone = false;

			LogDebug("Getting mirror proxy");
			// The data proxy is kept for the whole run. The storage-server proxy is only used for
			// the checks below and is disposed in their finally block.
			this.mirrorDataService = SSGlobals.GetMirrorProxyEvenIfDisabled<ISSDataService>(false);
			var mirrorSsService = SSGlobals.GetMirrorProxyEvenIfDisabled<IStorageServerService>(true);
			if (this.mirrorDataService == null || mirrorSsService == null)
			{
				LogWarn(Resources.MirrorServer_is_not_available_please_check_mirror_configuration);
				TaskMessage = Resources.MirrorServer_is_not_available_please_check_mirror_configuration;
				(mirrorSsService as IDisposable)?.Dispose();
				return;
			}

			var telemetryClient = new TelemetryClient(SPService.TelemetryConfiguration);

			#region Create Host and Request Objects

			MirrorSummaryEventArgs mirrorSummaryReportInfo;
			DataStorageStatus mirrorStatus;
			using (telemetryClient.StartOperation(new Microsoft.ApplicationInsights.DataContracts.DependencyTelemetry("Mirror",
																													 null,
																													 "Gather Mirror Accounts",
																													 null)))
			{
				try
				{
					message = "Checking MirrorServer for accounts that need to be upgraded";
					mirrorStatus = this.mirrorDataService.GetMirrorDataStorageStatus();
					// Any account on the mirror still needing an upgrade aborts the run; those
					// accounts are queued as an event.
					if (mirrorStatus.AccountsToUpgrade.Count > 0)
					{
						this.EventManager.QueueEvent(new SendAccountGuidsArgs { GroupAccountNames = mirrorStatus.AccountsToUpgrade });

						LogInfo(Resources.There_are_accounts_on_the_mirror_server_that_must_still_be_upgraded_mirror_aborted);
						TaskMessage = Resources
							.There_are_accounts_on_the_mirror_server_that_must_still_be_upgraded_mirror_aborted;
						return;
					}

					var mirrorVersions = Conversion.ToNameValueList(mirrorSsService.GetSupportedVersions());
					// The cast assumes the proxy derives from BaseProxy. A mirror reached as
					// "admin" (case-insensitive) is sent this server's certificate file when the
					// hashes differ. Any other user requires the mirror's certificate to share
					// this server's issuer.
					X509Certificate2 mirrorServerCert = ((BaseProxy)mirrorSsService).PeerCertificate;
					if (SSGlobals.Settings.MirrorUser.SameText("admin"))
					{
						if (mirrorServerCert != null &&
							mirrorServerCert.GetCertHashString() != Globals.ServerCertificate.Thumbprint)
						{
							var certFileName = Path.GetFileName(Globals.BaseSettings.ServerCertFile);
							if (certFileName == null)
							{
								throw new InvalidOperationException(
									"Unable mirror  until this StorageServer has received a valid certificate");
							}
							var certBytes =
								 File.ReadAllBytes(Globals.SettingsFolder.CombinePath(certFileName));

							LogInfo("Sending SSL certificate to MirrorServer");
							var ok = mirrorSsService.SaveCertificate(certFileName, certBytes);
							if (!ok)
							{
								throw new ApplicationException(
									"Unable to send SSL certificate to MirrorServer");
							}
						}
					}
					else
					{
						if (mirrorServerCert != null &&
							!mirrorServerCert.IssuerMatches(Globals.ServerCertificate))
						{
							throw new System.Security.SecurityException(
								"The SSL certificate for the MirrorServer is signed by a diiferant issuer than this server");
						}
					}

					bool versionMatch;
					string strReq;
					var reqVersions = Conversion.ToNameValueList(SSGlobals.GetSupportedVersions());
					// Only the major part is recorded globally; for example "3.2" stores 3 for the
					// generation-1 protocol.
					if (mirrorVersions.TryGetValue("ClientProtocol", out strReq) &&
						Version.TryParse(strReq, out Version versionMirrorClient))
					{
						SSGlobals.MirrorServerClientProtocolVersion = versionMirrorClient.Major;
					}
					if (mirrorVersions.TryGetValue("ClientProtocolGen3", out strReq) &&
						Version.TryParse(strReq, out Version versionMirrorClientGen3))
					{
						SSGlobals.MirrorServerClientProtocolVersionGen3 = versionMirrorClientGen3.Major;
					}
					// Compares only the DataIndex, ClientIndex and ChunkedCompression entries. On
					// a mismatch, strReq is overwritten with the explanation, which is logged and
					// put in TaskMessage.
					versionMatch = SSUtils.CompareSupportedVersions(reqVersions,
						mirrorVersions, new[] { "DataIndex", "ClientIndex", "ChunkedCompression" }, out strReq);
					if (!versionMatch)
					{
						LogWarn(strReq);
						LogError("MirrorServer at {0} has a version incompatibility. Please update the MirrorServer.",
							SSGlobals.Settings.MirrorIPAndPort);
						TaskMessage = "MirrorServer version mismatch. " + strReq;
						return;
					}
				}
				catch (Exception ex)
				{
					// A NotImplementedException from the mirror is reported as an outdated server.
					// Any other failure is reported as unavailable. The finally block still
					// disposes the storage-server proxy on every path, including the returns
					// above.
					TaskMessage = ex is NotImplementedException
						? $"MirrorServer at {SSGlobals.Settings.MirrorIPAndPort} is outdated. Please update the MirrorServer."
						: string.Format(Resources.MirrorServer_at_x_is_not_available_e, SSGlobals.Settings.MirrorIPAndPort, ex.Message);
					LogException(LogLevel.Warn, this.TaskMessage, ex);
					return;
				}
				finally
				{
					(mirrorSsService as IDisposable)?.Dispose();
				}
			}

			#endregion Create Host and Request Objects

			this.dataSent = 0;
			this.filesSent = 0;

			// Stored globally; its recovery part is used below to leave out backups and accounts
			// that came from the mirror itself.
			SSGlobals.Settings.MirrorServerGuid = this.mirrorDataService.GetServerGuid();

			#region Send Server Backups

			// Runs only when backups are flagged and no account filter is set. The flag is cleared
			// afterwards whether or not sending worked.
			if (SSGlobals.MustMirrorServerBackupFiles &&
				string.IsNullOrEmpty(this.filterKey))
			{
				try
				{
					this.ssFactory.CreateServerBackupHelper().BackupServerFiles(false, false);

					var msRecoveryPart =
						SSGlobals.Settings.MirrorServerGuid.GetGuidRecoveryPart();

					// Keeps top-level .zip files, except ProgramFiles.zip and any backup whose
					// name contains the mirror server's recovery part.
					var backupFiles =
						FileSystem.GetEntries(Globals.BaseSettings.ServerBackupPath,
											  ReturnDirectories.None, SearchOption.TopDirectoryOnly, null)
								  .Where(file => file.ExtensionIs(".zip") &&
												 !file.Name.Equals("ProgramFiles.zip") &&
												 !file.Name.Contains(msRecoveryPart))
								  .ToList();
					if (backupFiles.Count > 0)
					{
						using (telemetryClient.StartOperation(new Microsoft.ApplicationInsights.DataContracts.DependencyTelemetry("Mirror",
																																 null,
																																 "Sending Backups",
																																 null)))
						{
							this.SetMessageAndLog("Sending {0} to MirrorServer at {1}",
												  backupFiles.Count.QuantStr("server backup"), SSGlobals.Settings.MirrorIPAndPort);

							using (var mirrorService =
								SPProxyFactory.Instance.GetProxy<ICommonServerService>(SSGlobals.Settings.MirrorIP,
																						SSGlobals.Settings.MirrorPort,
																						"admin", SSGlobals.Settings.AdminPass,
																						SSGlobals.Settings.IntraPlatformSslOnly))
							{
								Stream finalStream = null;
								// Stream format: for each file, an Int64 length plus the UTF-8
								// "FileName=..." segment, then an Int64 length plus the raw bytes.
								// An Int64 zero ends the stream. Completed is set only after that
								// terminator, so an exception part-way leaves the transaction
								// incomplete.
								using (ITransaction trans = mirrorService.StoreFilesFromSegments(ref finalStream))
								{
									foreach (FileInformation file in backupFiles)
									{
										var fileNameSegment = ("FileName=" + file.Name.GetRecoveryFileName()).ToUtf8();
										finalStream.WriteInt64(fileNameSegment.Length);
										finalStream.Write(fileNameSegment);

										using (FileStream fileStream = file.FullPath.ReadUncachedFile())
										{
											finalStream.WriteInt64(fileStream.Length);
											fileStream.CopyTo(finalStream);
											this.dataSent += fileStream.Length;
										}
										this.filesSent++;
									}
									finalStream.WriteInt64(0);
									trans.Completed = true;
								}
							}
						}
					}
				}
				catch (RemoteServerException ex)
				{
					this.Logger.Warn(Resources.MirrorServer_could_not_save_server_backup_files_e, ex.Message);
				}
				catch (Exception ex)
				{
					this.LogException(LogLevel.Warn, string.Format(Resources.Could_not_send_server_backup_files_to_mirror_server_e, ex.Message), ex);
				}
				SSGlobals.MustMirrorServerBackupFiles = false;
			}

			#endregion Send Server Backups

			// Sized for every found account, although accounts that are filtered out, disabled or
			// from the mirror are never added.
			this.accountsPriorityGen1 = new SortedList<string, string>(accountGuids.Count);
			this.accountsPriorityGen3 = new SortedList<string, string>(accountGuids.Count);
			LogInfo(Resources.Updating_settings_for_x_accounts_on_MirrorServer, accountGuids.Count.QuantStr(Resources.account));
			// Without an account proxy the run ends here, not done.
			this.mirrorAccountService = SSGlobals.GetMirrorProxyEvenIfDisabled<ISSAccountService>(true);
			if (this.mirrorAccountService == null)
				return;

			int hideUnnecessaryEventsCount = 0;
			using (telemetryClient.StartOperation(new Microsoft.ApplicationInsights.DataContracts.DependencyTelemetry("Mirror",
																													 null,
																													 "Updating Settings",
																													 null)))
			{
				var mirrorServerRecoveryPart = SSGlobals.Settings.MirrorServerGuid.GetGuidRecoveryPart()?.ToLowerInvariant()??"";

				// Walks backwards so that RemoveAt in the catch does not shift entries still to be
				// visited.
				for (int index = accountGuids.Count - 1; index >= 0; index--)
				{
					string accountGuid = accountGuids[index];
					try
					{
						this.LogDebug("Updating settings for account {0}", accountGuid);
						string accountFolder = this.AccountManager.GetAccountDirectory(accountGuid);
						string localSettingsFile = accountFolder.CombinePath("LocalSettings.txt");

						if (File.Exists(localSettingsFile))
						{
							this.localSettings = LocalSettings.GetOrCreate(localSettingsFile, accountGuid);

							if (!Directory.Exists(accountFolder.CombinePath("Bak64")))            //in amidst of delete operation,
							{
								string settingsFile = accountFolder.CombinePath("Settings.txt");
								if (File.Exists(settingsFile))
								{
									this.accountSettings = AccountSettings.GetOrCreate(settingsFile, accountGuid);
									// The filter is a case-insensitive prefix match. A missing key
									// or empty value skips the account completely, including the
									// settings update sent to the mirror.
									if (!string.IsNullOrEmpty(this.filterKey) && !string.IsNullOrEmpty(this.filterValue))
									{
										string value;
										if (this.filterSettingsFile.SameText(
											Path.GetFileNameWithoutExtension("Settings.txt")))
										{
											if (!this.accountSettings.TryGetValue(this.filterKey, out value))
												continue;
										}
										else
										{
											if (!this.localSettings.TryGetValue(this.filterKey, out value))
												continue;
										}
										if (value.IsNullOrEmpty() ||
											!value.StartsWith(this.filterValue, StringComparison.OrdinalIgnoreCase))
											continue;
									}

									var serverGuids = this.accountSettings.GetValueOrDefault("ServerGuids") ?? this.accountSettings.GetValueOrDefault("HomeServerGuid") ?? string.Empty;
									// Accounts whose ServerGuids, or failing that HomeServerGuid,
									// contain the mirror's recovery part are skipped and counted.
									// The MirrorCrossoverAccounts app setting turns this check
									// off.
									if (serverGuids.Contains(mirrorServerRecoveryPart) &&
										!AppDotConfig.GetAppSetting("MirrorCrossoverAccounts", false))
									{
										this.LogDebug("Account {0} originated from the mirror server at some stage, Server GUIDs : {1}", this.GroupAccountName, serverGuids);
										hideUnnecessaryEventsCount++;
										continue;
									}

									if (this.accountSettings.MirroringEnabled)
									{
										// SortedList uses ascending order, therefore invert clipped priority and string sort
										int bucket = 99 - Math.Min(this.accountSettings.MirrorPriority, 99);
										if(this.accountSettings.Generation < 3)
											accountsPriorityGen1.Add(bucket.ToString("D4") + accountGuid, accountGuid);
										else
											accountsPriorityGen3.Add(bucket.ToString("D4") + accountGuid, accountGuid);
									}
									else
										this.LogTrace("Mirroring has been disabled for account {0}", this.GroupAccountName);

									// Sent for every account that reaches this point, including
									// those with mirroring disabled. It carries the cached data
									// key, if any, and the text of both settings files.
									this.mirrorAccountService.UpdateAccount(Globals.CallContext,
																			accountGuid,
																			SSGlobals.DataKeyCache.GetValueOrDefault(this.accountSettings.AccountGuid),
																			this.accountSettings.DataOnDisk.FromUtf8(true),
																			this.localSettings.DataOnDisk.FromUtf8(true));
								}
								else
									this.LogTrace("Unable to mirror account {0} since account settings file cannot be found ({1})", accountFolder, settingsFile);
							}
							else
								LogWarn("Unable to mirror account {0} since the bak64 folder is still present. You have to manually delete this folder, or if it is a orphan account, delete the account folder. ", accountFolder);
						}
						else
							this.LogTrace("Unable to mirror account {0} since local settings file cannot be found ({1})", accountFolder, localSettingsFile);
					}
					catch (Exception ex)
					{
						LogException(LogLevel.Error, string.Format(Resources.Unable_to_update_settings_for_account_x, accountGuid), ex);
						accountGuids.RemoveAt(index);
					}
				}

				// Produces, for example, "3 accounts were not updated..." or "1 account was not
				// updated...".
				if (hideUnnecessaryEventsCount > 0)
					LogInfo("{0} not updated on the mirror because the account originated from that server at some stage.", hideUnnecessaryEventsCount.ToString() + (hideUnnecessaryEventsCount > 1 ? " accounts were" : " account was"));
			}

			#region PreMirror Disk Space Check

			string diskSpaceMessage;
			// On by default. Too little space on the mirror sets Terminated and ends the run
			// before any account data is sent.
			if (AppDotConfig.GetAppSetting("CheckDiskSpaceBeforeMirror", true))
			{
				if (!SSUtils.CheckDiskSpace(this.mirrorDataService, SSGlobals.Settings.MirrorIPAndPort, out diskSpaceMessage))
				{
					LogError(diskSpaceMessage);
					Terminated = true;
					return;
				}
			}

			#endregion PreMirror Disk Space Check

			string mirrorExceptionMessage = null;
			DateTime? mirrorExceptionTime = null;
			// The window end is fixed before the passes start, and total covers both generation
			// lists.
			this.RefreshStopTime();
			this.total = this.accountsPriorityGen1.Count + this.accountsPriorityGen3.Count;
			failedAccounts.Clear();
			try
			{
				// Copies of the list values are passed because DoMirrorTask clears and refills its
				// list, and DontMirrorAccount edits the sorted lists during a pass. Generation 3
				// runs before generation 1, and both index passes finish before any data pass.
				var remainingAccounts = new List<string>(this.accountsPriorityGen3.Values);
				this.DoMirrorTask<Gen3.MirrorSyncIndex>(remainingAccounts, false);
				remainingAccounts = new List<string>(this.accountsPriorityGen1.Values);
				this.DoMirrorTask<Gen1.MirrorSyncIndex>(remainingAccounts, false);

				if (!this.Terminated)
				{
					// False only in catch-up mode when the mirror reported no accounts. In every
					// other case the data passes skip accounts whose data key is not cached.
					var requiresDataKey = !this.mirrorCatchup || mirrorStatus.Accounts > 0;

					remainingAccounts = new List<string>(this.accountsPriorityGen3.Values);
					this.DoMirrorTask<Gen3.MirrorSyncData>(remainingAccounts, requiresDataKey);
					remainingAccounts = new List<string>(this.accountsPriorityGen1.Values);
					this.DoMirrorTask<Gen1.MirrorSyncData>(remainingAccounts, requiresDataKey);

					if (requiresDataKey)
					{
						// Copy accounts without a cached data key whose last mirror is more than 24 hours old
						var accountsToCopy = new List<string>();

						#region Create List Of Accounts To Copy

						// Read after the passes, so accounts dropped by DontMirrorAccount are not
						// copied.
						var allAccounts = new List<string>();
						allAccounts.AddRange(this.accountsPriorityGen1.Values);
						allAccounts.AddRange(this.accountsPriorityGen3.Values);
						foreach (string accountGuid in allAccounts)
						{
							if (SSGlobals.DataKeyCache.ContainsKey(accountGuid))
								continue;

							string accountFolder = this.AccountManager.GetAccountDirectory(accountGuid);
							if (!Directory.Exists(accountFolder))
								continue;

							LocalSettings accountLocalSettings =
								LocalSettings.GetOrCreate(accountFolder.CombinePath("LocalSettings.txt"), accountGuid);

							TimeSpan mirroredAge = this.startTime.Subtract(accountLocalSettings.LastMirrorDate);
							// Example: an account last mirrored 30 hours before startTime, with a
							// backup made after that mirror, is copied. One mirrored 10 hours ago
							// is not.
							if (mirroredAge.TotalHours > 24 && accountLocalSettings.LastBackupDate > accountLocalSettings.LastMirrorDate)
							{
								accountsToCopy.Add(accountGuid);
							}
						}

						#endregion Create List Of Accounts To Copy

						this.DoCopyTasks(accountsToCopy);
					}
				}
			}
			catch (Exception ex)
			{
				// Only the first exception is kept; its message and time go into the summary
				// event.
				LogException(LogLevel.Error, string.Format(Resources.Error_during_mirror_e, ex.Message), ex);
				mirrorExceptionMessage = ex.Message;
				mirrorExceptionTime = DateTime.UtcNow;
			}

			// This local hides the field. Once the window has closed, the next opening is today's
			// date plus MirrorScheduleStart, moved to the next day if that time has passed.
			// Example: start 22:00 at 23:10 gives 22:00 the next day.
			DateTime stopTime = DateTime.Now;
			if (stopTime >= this.stopTime)
			{
				var tomorrow = stopTime.Date + SSGlobals.Settings.MirrorScheduleStart;
				if (tomorrow < stopTime)
					tomorrow = tomorrow.AddDays(1);
				LogInfo(Resources.Mirror_window_has_closed_and_will_re_open_at_x, tomorrow.TimeOfDay);
				this.isTaskDone = true;
			}

			LogInfo(Resources.Sent_x_in_y, this.filesSent.QuantStr(Resources.file), this.dataSent.ToSizeString(true), Base.GetProgressTimeAndSpeed(this.TaskStartTime.Value, DateTime.UtcNow, this.dataSent));
			SkipDoneMessage = true;

			mirrorSummaryReportInfo = new MirrorSummaryEventArgs
			{
				DataSent = this.dataSent,
				MaxTimeReached = stopTime >= this.stopTime,
				Accounts = this.accountsPriorityGen1.Count + this.accountsPriorityGen3.Count,
				StartedTime = this.startTime,
				CompletedTime = stopTime,
				Duration = DateTime.UtcNow.Subtract(this.startTime),
				LastTried = mirrorExceptionTime,
				LastError = !string.IsNullOrWhiteSpace(mirrorExceptionMessage) && mirrorExceptionMessage.Length > 250 ? mirrorExceptionMessage.Remove(250) : mirrorExceptionMessage,
				MirrorServer = SSGlobals.Settings.MirrorIPAndPort,
				MirrorServerGuid = SSGlobals.Settings.MirrorServerGuid
			};

			this.EventManager.QueueEvent(mirrorSummaryReportInfo);

			// Set even after an exception in the passes, so Dispose still records LastMirrorTime.
			this.isTaskDone = true;
		}

        /// <summary>
        /// Runs one CopySend per account, in order. Timeouts, cancellations and remote aborts move
        /// on to the next account. A socket or other error marks the connection lost, and every
        /// later account is passed over without an attempt. A terminated copy stops the whole task.
        /// </summary>
        private void DoCopyTasks(IReadOnlyCollection<string> accounts)
        {
            var position = 0;
            var connected = true;
            foreach (string accountGuid in accounts)
            {
                if (connected)
                {
                    try
                    {
                        var request = new Dictionary<string, string>
                        {
	                        ["TaskID"] = Guid.NewGuid().ToString(),
                            ["AccountGuid"] = accountGuid,
                            ["StorageServer"] = SSGlobals.Settings.MirrorIPAndPort,
	                        ["MirrorSend"]= "true"
                        };

                        // For a non-admin mirror user, the credentials travel with the request,
                        // and the password is encrypted with the account GUID as the key argument.
                        if (!"admin".SameText(SSGlobals.Settings.MirrorUser))
                        {
                            request["MirrorUser"] = SSGlobals.Settings.MirrorUser;
                            request["MirrorPassword"] = SSGlobals.Settings.MirrorPassword.EncryptWithAesCBC(accountGuid);
                        }

                        using (var mirror = new CopySend(request))
                        {
                            // The "Account x of y" prefix is only added when there is more than
                            // one account; position counts from 1.
                            if (accounts.Count > 1)
                                mirror.MessagePrefix = Resources.Account_x_of_y.FormatWith(++position, accounts.Count);

                            mirror.Initialise(accountGuid);
                            mirror.OnGetNewMaxBytesPerSecond = this.GetNewMaxBytesPerSecond;
                            mirror.Execute();
                            if (mirror.Terminated)
                            {
                                this.Terminated = true;
                                break;
                            }
                            mirror.Finalise();
                        }
                    }
                    catch (TimeoutException ex)
                    {
                        this.Logger.Warn(ex, "Time-out error while copying files: " + ex.Message);
                    }
                    catch (OperationCanceledException ex)
                    {
                        this.Logger.Debug(ex, "Copy was manually cancelled");
                    }
                    catch (RemoteServerException ex)
                    {
                        this.Logger.Info("MirrorServer aborted the copy: " + ex.Message);
                    }
                    catch (SocketException ex)
                    {
                        this.Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
                        connected = false;
                        this.DisposeConnections();

                        if (ex.SocketErrorCode == SocketError.ConnectionRefused)
                            this.Logger.Warn("The MirrorServer at {0} does not seem to be running", SSGlobals.Settings.MirrorIPAndPort);
                    }
                    catch (Exception ex)
                    {
                        this.Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
                        connected = false;
                        this.DisposeConnections();
                    }
                }
            }
        } //DoCopyTasks

        /// <summary>
        /// Mirrors accounts in rounds. Each round tries every listed account, then retries those
        /// that failed, up to MirrorRetries attempts each, with a visible pause in between.
        /// Returning because of termination, window close or cancellation skips adding leftovers to
        /// failedAccounts.
        /// </summary>
        private void DoMirrorTask<T>(List<string> accountsToMirror, bool requiresDataKey) where T : MirrorSyncBase, new()
        {
            var accountsToRetry = new Dictionary<string, int>();
            while (accountsToMirror.Count > 0)
            {
                // dataPosition is the 1-based progress position within the current round; during
                // the wait it is reused as seconds elapsed.
                this.dataPosition = 0;
                bool ignoreException = false;
                foreach (string accountGuid in accountsToMirror)
                {
                    DateTime timeNow = DateTime.Now;
                    if (this.Terminated ||
                        timeNow >= this.stopTime)
                        return;

                    this.dataPosition++;

                    // Accounts without a cached key are skipped and dropped from retries, so they
                    // never count as failed.
                    if (requiresDataKey &&
                        !SSGlobals.DataKeyCache.ContainsKey(accountGuid))
                    {
                        this.LogTrace("Unable to mirror account {0} without an encryption key", accountGuid);
                        accountsToRetry.Remove(accountGuid);
                        continue;
                    }

                    // A vanished folder also removes the account from the priority lists, so the
                    // summary count and the copy list leave it out.
                    if (!Directory.Exists(this.AccountManager.GetAccountDirectory(accountGuid)))
                    {
                        this.LogTrace("Unable to mirror account {0} since the account folder no longer exists", accountGuid);
                        this.DontMirrorAccount(accountGuid);
                        accountsToRetry.Remove(accountGuid);
                        continue;
                    }

                    // Defaults to true, so an account passed over because of ignoreException, or
                    // failing with a timeout or general error, gains one retry attempt.
                    bool requeue = true;
                    if (!ignoreException)
                    {
                        try
                        {
                            using (var copyHelper = new T())
                            {
                                if (accountsToMirror.Count > 1)
                                {
                                    copyHelper.MessagePrefix = Resources.Account_x_of_y.FormatWith(this.dataPosition, accountsToMirror.Count);
                                }

                                copyHelper.Initialise(accountGuid);
                                copyHelper.OnGetNewMaxBytesPerSecond = this.GetNewMaxBytesPerSecond;
                                // The shared connections are lent to the helper and read back
                                // after it finishes, so a reconnect made inside the helper carries
                                // over to the next account. The read-back is skipped if an
                                // exception escapes.
                                copyHelper.MirrorAccountService = this.mirrorAccountService;
                                copyHelper.MirrorDataService = this.mirrorDataService;
                                copyHelper.InSecureDataService = this.inSecureDataService;
                                if (this.mirrorCatchup)
                                    copyHelper.CatchupDir = catchupDir;

                                try
                                {
                                    copyHelper.Execute();

                                    if (copyHelper.Terminated)
                                        this.Terminated = true;
                                }
                                finally
                                {
                                    long extraDataSent;

                                    // Runs even when Execute throws, so partial byte and file
                                    // counts still reach the totals. Telemetry is hidden for
                                    // helpers that sent nothing when verbose events are filtered.
                                    copyHelper.Finalise(out extraDataSent);
                                    if (extraDataSent == 0 && SSGlobals.Settings.FilterVerboseEvents)
                                        copyHelper.HideTelemetry = true;

                                    this.dataSent += extraDataSent;
                                    this.filesSent += copyHelper.FilesSent;
                                }

                                // An account reporting version 5 is removed from the priority
                                // lists.
                                if (copyHelper.MirrorAccountStatus.AccountVer == 5)
                                {
                                    this.DontMirrorAccount(accountGuid);
                                }

                                requeue = !copyHelper.IsTaskDone;

                                //copy across connections
                                this.mirrorAccountService = copyHelper.MirrorAccountService;
                                this.mirrorDataService = copyHelper.MirrorDataService;
                                this.inSecureDataService = copyHelper.InSecureDataService;
                            }
                        }
                        catch (TimeoutException ex)
                        {
                            this.Logger.Warn(ex, "Time-out error while mirroring files: " + ex.Message);
                        }
                        catch (OperationCanceledException ex)
                        {
                            this.Logger.Debug(ex, "Mirroring was manually aborted");
                            return;
                        }
                        catch (RemoteServerException ex)
                        {
                            this.Logger.Info("MirrorServer aborted the mirror: " + ex.Message);
                            // Only a locked account on the mirror is retried; any other remote
                            // abort is final for this account.
                            requeue = ex.ExceptionType == typeof(AccountLockedException).Name;
                        }
                        catch (SocketException ex)
                        {
                            // After a socket error, the connections are closed and the rest of
                            // this round is not attempted. Each remaining account is still
                            // requeued with one more attempt.
                            this.DisposeConnections();
                            this.Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
                            requeue = true;
                            ignoreException = true; // unless it is significant, ignore exceptions this round
                            if (ex.SocketErrorCode == SocketError.ConnectionRefused)
                                this.Logger.Warn("The MirrorServer at {0} does not seem to be running", SSGlobals.Settings.MirrorIPAndPort);
                        }
                        catch (Exception ex)
                        {
                            this.Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
                            this.DisposeConnections();
                            this.mirrorAccountService = null;
                            this.mirrorDataService = null;
                        }
                    }

                    if (requeue)
                        accountsToRetry[accountGuid] = accountsToRetry.GetValueOrDefault(accountGuid, 0) + 1;
                    else
                        accountsToRetry.Remove(accountGuid);
                }

                accountsToMirror.Clear();
                if (accountsToRetry.Count > 0)
                {
                    // select the accounts to retry from the list of all accounts
                    accountsToMirror.AddRange(accountsToRetry.Where(keyValuePair => keyValuePair.Value < SSGlobals.Settings.MirrorRetries).Select(keyValuePair => keyValuePair.Key));
                    if (accountsToMirror.Count > 0)
                    {
                        // Keep the progress bar busy while sleeping
                        int secondsToWait = SSGlobals.Settings.MirrorPauseBetweenRetries;
                        this.SetMessageAndLog(Resources.Waiting_x_seconds_to_retry_y_that_failed_to_mirror
                            .FormatWith(secondsToWait, accountsToMirror.Count.QuantStr(Resources.account)));
                        this.taskActivityIsHidden = false;
                        this.StartProgress(secondsToWait, true, null, true);
                        showProgressSpeed = false;

                        // Sleeps one second at a time so termination or the window closing ends
                        // the wait within about a second.
                        for (int timeNow = 0; timeNow < secondsToWait; timeNow++)
                        {
                            this.dataPosition = timeNow + 1;
                            if (this.Terminated || DateTime.Now >= this.stopTime)
                                return;
                            Thread.Sleep(1000);
                        }
                        this.StopProgress();
                        this.taskActivityIsHidden = true;
                    }
                }
            }

			// Whatever is left in the dictionary is recorded as failed, including accounts whose
			// retries ran out.
			if (accountsToRetry.Count > 0)
				foreach (KeyValuePair<string, int> keyValuePair in accountsToRetry)
					failedAccounts.Add(keyValuePair.Key);
		}

		/// <summary>
		/// Each field is nulled after disposal, so the next helper is handed null rather than a
		/// disposed proxy. A second call does nothing.
		/// </summary>
		private void DisposeConnections()
		{
			if (this.mirrorDataService != null)
			{
				this.mirrorDataService.Dispose();
				this.mirrorDataService = null;
			}

			if (this.mirrorAccountService != null)
			{
				this.mirrorAccountService.Dispose();
				this.mirrorAccountService = null;
			}

			if (this.inSecureDataService != null)
			{
				this.inSecureDataService.Dispose();
				this.inSecureDataService = null;
			}
		}

		/// <summary>
		/// Looks in the generation-3 list first and removes only the first match found.
		/// </summary>
		private void DontMirrorAccount(string account)
		{
			int index = this.accountsPriorityGen3.IndexOfValue(account);
			if (index >= 0)
				this.accountsPriorityGen3.RemoveAt(index);
			else
			{
				index = this.accountsPriorityGen1.IndexOfValue(account);
				if (index >= 0)
					this.accountsPriorityGen1.RemoveAt(index);
			}
		}

		/// <summary>
		/// Example: with a window of 22:00–06:00, at 23:00 today's 06:00 has passed, so the stop is
		/// tomorrow 06:00; at 05:00 it is today 06:00. Equal start and stop means no time limit.
		/// </summary>
		private void RefreshStopTime()
		{
			var mirrorScheduleStop = SSGlobals.Settings.MirrorScheduleStop;

			if (this.lastStopValue.HasValue && this.lastStopValue.Value == mirrorScheduleStop)
				return;

			this.lastStopValue = mirrorScheduleStop;
			var mirrorScheduleStart = SSGlobals.Settings.MirrorScheduleStart;
			if (mirrorScheduleStart == mirrorScheduleStop)
			{
				this.stopTime = DateTime.MaxValue;
				return;
			}

			DateTime todayDate = DateTime.Now;
			this.stopTime = todayDate.Date + mirrorScheduleStop;
			if (this.stopTime < todayDate)
				this.stopTime = this.stopTime.AddDays(1);
		}

		/// <summary>
		/// Called by throttled streams inside the sync helpers. It returns the bytes-per-second
		/// limit for the current slot, or 0 when no limits are configured. It also sets the stream
		/// to end on its next read once the task is terminated.
		/// </summary>
		private int GetNewMaxBytesPerSecond(ThrottleStream stream)
		{
			if (this.Terminated)
				stream.ReturnZeroOnNextRead = true;

			if (this.throttleTimer.IsRunning &&
				this.throttleTimer.ElapsedMilliseconds < 1000)
				return stream.MaxBytesPerSecond;

			DateTime timeNow = DateTime.Now;
			if (timeNow.TimeOfDay.Minutes != this.throttleLastMinute)
			{
				this.RefreshStopTime();
				this.LoadThrottleLimits();
				this.throttleLastMinute = timeNow.TimeOfDay.Minutes;
			}
			this.throttleTimer.Restart();

			if (this.throttleSpeedLimits == null ||
				this.throttleSpeedLimitSchedule == null)
				return 0;

			// With 96 slots per day, 13:40 gives 96 × 13.67 h / 24 h = 54.67, so slot 54. The
			// slot's value picks an entry from throttleSpeedLimits.
			List<int> daysQuartersList = this.throttleSpeedLimitSchedule[(int)timeNow.DayOfWeek];
			var quarter = (int)(daysQuartersList.Count * timeNow.TimeOfDay.Ticks / TimeSpan.TicksPerDay);
			int speedListIndex = daysQuartersList[quarter];
			return this.throttleSpeedLimits[speedListIndex];
		}

		/// <summary>
		/// Empty limits, or all six set to zero, clear both lists, and GetNewMaxBytesPerSecond then
		/// returns 0. Each schedule entry is a further CSV list of limit indexes.
		/// </summary>
		private void LoadThrottleLimits()
		{
			if (SSGlobals.Settings.MirrorSpeedLimits.IsNullOrEmpty() ||
				SSGlobals.Settings.MirrorSpeedLimits.Equals("0,0,0,0,0,0"))
			{
				this.throttleSpeedLimits = null;
				this.throttleSpeedLimitSchedule = null;
				return;
			}

			this.throttleSpeedLimits = SSGlobals.Settings.MirrorSpeedLimits.CSVtoList<int>();
			List<string> throttleScheduleStrings = SSGlobals.Settings.MirrorSpeedLimitSchedule.CSVtoList<string>();
			this.throttleSpeedLimitSchedule = new List<int>[throttleScheduleStrings.Count];
			for (int timeNow = 0; timeNow < throttleScheduleStrings.Count; timeNow++)
			{
				List<int> quarterNumbers = throttleScheduleStrings[timeNow].CSVtoList<int>();
				// The setting lists days starting from Monday, so with seven entries entry 0 goes
				// to DayOfWeek 1 (Monday) and the last entry goes to index 0 (Sunday).
				if (timeNow == throttleScheduleStrings.Count - 1)
					this.throttleSpeedLimitSchedule[0] = quarterNumbers;
				else
					this.throttleSpeedLimitSchedule[timeNow + 1] = quarterNumbers;
			}
		}

		#endregion Execution
	} //class MirrorController
}
