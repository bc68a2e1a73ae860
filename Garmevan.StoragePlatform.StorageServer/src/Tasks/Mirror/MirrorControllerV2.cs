/*
 * Runs one mirror pass that copies or syncs storage accounts from this server to a configured
 * mirror server. Execute drives the pass. It checks that no other mirror is running, reads the
 * catch-up and filter parameters, prepares and validates the mirror server, and sends pending
 * server backup files. It then pushes each account's settings to the mirror and builds a
 * priority-ordered queue. ProcessAccounts works through that queue in repeated passes until every
 * account is done or out of attempts, the task is terminated, or the mirror window closes. Lazily
 * created mirror proxies, the byte and file counters, the stop time and the throttle schedule are
 * fields shared across all these steps.
 */
using System;
using System.Collections;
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
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Exceptions;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Sys.Server;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Settings;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Base = Garmevan.StoragePlatform.StorageServer.Tasks.Base;
using Console = System.Console;
using Extensions = Renvinex.Utilities.Collections.Extensions;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror
{
    /// <summary>
    /// Background task for one mirror run. The constructor marks a mirror as active globally and
    /// Dispose clears that mark, so each instance must be disposed even when Execute returns early.
    /// </summary>
    public class MirrorControllerV2 : BackgroundTask
    {
        /// <summary>
        /// Account identity assigned to AccountGuid in Execute, so the activity login and logs of
        /// this task run under this system account rather than a user account.
        /// </summary>
        internal const string LOGIN_ACCOUNT = @"<System>_Mirror";

	    #region - Private Fields/Properties -
        /// <summary>
        /// Captured in UTC when the task is constructed. Dispose stores it as LastMirrorTime on
        /// success, and GetMirrorTaskType measures days since an account's last mirror against it.
        /// </summary>
        private readonly DateTime startTime = DateTime.UtcNow;
        /// <summary>
        /// Limits throttle recalculation in GetNewMaxBytesPerSecond to at most once per second. It
        /// is not running until the first calculation.
        /// </summary>
        private readonly Stopwatch throttleTimer = new Stopwatch();

        private string catchupDir;
        /// <summary>
        /// Bytes and files sent during this run. BackupServerFilesToMirror resets both, and every
        /// finished copy or sync task adds to them for the summary.
        /// </summary>
        private long dataSent;
        private long filesSent;
        /// <summary>
        /// Filter parsed from the "Filter" task parameter by ApplyAnyMirrorFilter. A non-empty key
        /// also stops server backup files from being sent.
        /// </summary>
        private string filterKey;
        /// <summary>
        /// Name of the settings file used for filtering. Only "Settings" selects the account
        /// settings; every other value, including this default, reads the local settings.
        /// </summary>
        private string filterSettingsFile = "LocalSettings";
        private string filterValue;
        /// <summary>
        /// Stop setting last used by RefreshStopTime. The stop time is only recalculated when the
        /// configured stop differs from this value.
        /// </summary>
        private TimeSpan? lastStopValue;
        /// <summary>
        /// Set by IsMirrorCatchup. When true, every account with local backups is synced into
        /// catchupDir instead of choosing between copy and sync.
        /// </summary>
        private bool mirrorCatchup;
        /// <summary>
        /// Local time at which the mirror window closes, or DateTime.MaxValue when start and stop
        /// are equal. Account processing, retry waits and the summary all compare against it.
        /// </summary>
        private DateTime stopTime;
        /// <summary>
        /// Returned by Hidden. Execute sets it to true, and AwaitForRetry clears it only for the
        /// length of a retry wait so the countdown is visible.
        /// </summary>
        private bool taskActivityIsHidden;
        /// <summary>
        /// Minute-of-hour (0–59) of the last schedule reload, used to reload throttle limits and
        /// the stop time once per minute.
        /// </summary>
        private int throttleLastMinute;
        /// <summary>
        /// One list per DayOfWeek index, 0 = Sunday. Each entry is an index into
        /// throttleSpeedLimits, and the entries split the day into equal slots.
        /// </summary>
        private List<int>[] throttleSpeedLimitSchedule;
        /// <summary>
        /// Speed limits referenced by the schedule. Both this and the schedule are null when
        /// limiting is off, and then the throttle returns 0.
        /// </summary>
        private List<int> throttleSpeedLimits;

        private ISSDataService mirrorDataService;

        /// <summary>
        /// Created on first use and kept until DisposeConnections sets the field back to null.
        /// After a socket or other error, the next access therefore opens a fresh proxy.
        /// </summary>
        private ISSDataService MirrorDataService
        {
            get
            {
                if (mirrorDataService == null)
                {
                    mirrorDataService = SSGlobals.GetMirrorProxyEvenIfDisabled<ISSDataService>(true);
                }

                return mirrorDataService;
            }
        }

        private ISSDataService insecureMirrorDataService;

        /// <summary>
        /// Same lazy pattern as MirrorDataService, but created with false instead of true. It is
        /// handed to sync tasks as their InSecureDataService.
        /// </summary>
        private ISSDataService InsecureMirrorDataService
        {
            get
            {
                if (insecureMirrorDataService == null)
                {
                    insecureMirrorDataService = SSGlobals.GetMirrorProxyEvenIfDisabled<ISSDataService>(false);
                }

                return insecureMirrorDataService;
            }
        }

        private ISSAccountService mirrorAccountService;

        /// <summary>
        /// Lazily created mirror account proxy. It is used to push account settings and to read
        /// each account's status on the mirror, and DisposeConnections resets it.
        /// </summary>
        private ISSAccountService MirrorAccountService
        {
	        get
	        {
		        if (mirrorAccountService == null)
		        {
			        mirrorAccountService = SSGlobals.GetMirrorProxyEvenIfDisabled<ISSAccountService>(true);
		        }

		        return mirrorAccountService;
	        }
        }

        private ISSEventManager eventManager;
        /// <summary>
        /// Created on first use through ssFactory. It queues the mirror summary event and the event
        /// listing mirror accounts that need upgrading.
        /// </summary>
        private ISSEventManager EventManager
        {
            get
            {
                if (eventManager == null)
                {
                    eventManager = ssFactory.CreateEventManager();
                }

                return eventManager;
            }
        }

        private IAccountManager accountManager;
        private IAccountManager AccountManager
        {
            get
            {
                if (accountManager == null)
                {
                    accountManager = ssFactory.CreateAccountManager();
                }

                return accountManager;
            }
        }
        #endregion

        /// <summary>
        /// Besides setting up the task, the constructor flags a mirror as active in SSGlobals and
        /// blocks other Mirror activities from running at the same time. It also loads the throttle
        /// schedule, so limits are ready before any data moves.
        /// </summary>
        public MirrorControllerV2(FileStream taskFile)
            : base(taskFile)
        {
            activityType           = ActivityType.Mirror;
            skipAfterTaskScripts   = true;
            LogContext["color"] = Globals.BaseSettings.MirrorColor;
            SSGlobals.IsMirrorActive = true;
            ProhibitedConcurrentTasks.Add(ActivityType.Mirror);

            LoadThrottleLimits();
        }

        public override bool Hidden => taskActivityIsHidden;
        protected override string LoggerName => "MirrorSend";

	    /// <summary>
	    /// Closes all mirror proxies and clears the global active flag. LastMirrorTime moves
	    /// forward to this run's start only when isTaskDone is true; otherwise a failure or cancel
	    /// message is logged.
	    /// </summary>
	    public override void Dispose()
        {
            DisposeConnections();

            SSGlobals.IsMirrorActive = false;
            if (isTaskDone)
            {
                SSGlobals.Settings.LastMirrorTime = startTime;
            }
            else
            {
                LogInfo(Resources.Mirror_failed_or_was_canceled);
            }

            accountSettings = null;
            base.Dispose();
        }

        /// <summary>
        /// Order matters here. The login check comes first so no work starts while another mirror
        /// runs. Catch-up and filter parameters are read before accounts are gathered because both
        /// change which accounts qualify and how they are handled. The mirror must pass
        /// preparation, including the upgrade, certificate and version checks, and the space check
        /// before any account settings are pushed.
        /// </summary>
        public override void Execute()
        {
            StartTelemetryOperation("Controller", "Mirror");

            LogDebug("Starting MirrorControllerV2");

            // The task stays hidden while working; only retry waits make it visible.
            taskActivityIsHidden = true;
	        AccountGuid = LOGIN_ACCOUNT;

            // The login attempt happens inside this property, so this early return leaves
            // isTaskDone unset.
            if (AlreadyMirroring)
            {
                LogInfo(Resources.Mirror_or_Mirror_Restore_already_in_progress);
                return;
            }

            LogInfo(IsMirrorCatchup()
                ? string.Format(Resources.Starting_mirror_catch_up_Target_directory_x, catchupDir)
                : string.Format(Resources.Mirror_started_for_Mirror_Account_0, SSGlobals.Settings.MirrorUser));

	        // Must run before GetAccountDirectories is used by GatherAccountsToMirror and before
	        // BackupServerFilesToMirror, since both read filterKey.
	        ApplyAnyMirrorFilter();

            // An empty account list counts as a successful run, so Dispose still advances
            // LastMirrorTime.
            var accounts = GetAccountDirectories();
            if (accounts.Count == 0)
            {
                LogInfo(Resources.There_are_no_accounts_to_mirror);
                isTaskDone = true;
                return;
            }

            // From here on, any early return leaves the task marked as not done, and Dispose then
            // logs it as failed or cancelled.
            isTaskDone = false;

	        // PrepareMirrorServer returns the default value for every failure: an unreachable
	        // mirror, accounts pending upgrade, a certificate problem or a version mismatch.
	        DataStorageStatus mirrorPendingUpgradeStatus = PrepareMirrorServer();

	        // something went wrong preparing the mirror server, don't process anything further
	        if (mirrorPendingUpgradeStatus.Equals(default(DataStorageStatus)))
	        {
		        return;
	        }

            // Also fetches the mirror's server GUID. GatherAccountsToMirror relies on that GUID to
            // detect accounts that came from the mirror.
            BackupServerFilesToMirror();

            LogInfo(Resources.Updating_settings_for_x_accounts_on_MirrorServer,
                    accounts.Count.QuantStr(Resources.account));

			if (MirrorAccountService == null)
			{
				LogWarn(Resources.MirrorServer_is_not_available_please_check_mirror_configuration);
				TaskMessage = Resources.MirrorServer_is_not_available_please_check_mirror_configuration;

				return;
			}

            // When the check fails, MirrorHasSufficientSpace has already logged the message and
            // terminated the task.
            if (!MirrorHasSufficientSpace())
            {
                return;
            }

            IList<AccountStatus> accountStatuses;

            // Gathering and mirroring are recorded as separate dependency operations, so each
            // phase shows its own duration in telemetry.
            var telemetryClient = new TelemetryClient(SPService.TelemetryConfiguration);

            using (var gatherOperation = telemetryClient.StartOperation(new DependencyTelemetry("Mirror", null, "Gather Mirror Accounts", null)))
            {
                accountStatuses = GatherAccountsToMirror(accounts);
            }

	        MirrorResult mirrorResult;

            using (var mirrorOperation = telemetryClient.StartOperation(new DependencyTelemetry("Mirror", null, "Mirror Accounts", null)))
            {
                mirrorResult = MirrorAccounts(accountStatuses);
            }

	        // Local time is used because the mirror window is kept in local time.
	        var now = DateTime.Now;

            // Only logs the next opening and sets isTaskDone when the window has closed.
            ResheduleIfMirrorWindowClosed(now);
            LogMirrorSummary(now, mirrorResult);

            LogTaskCompletionMessage(mirrorResult);

	        // Runs after the reschedule check, so success finally depends only on whether
	        // MirrorAccounts recorded an error.
	        isTaskDone = mirrorResult.LastError == null;
        }

        /// <summary>
        /// Lists at most four failed account names by themselves. For example, with 6 failures,
        /// four names are logged, followed by "additional 2 accounts" and a pointer to the logs.
        /// </summary>
        private void LogTaskCompletionMessage(MirrorResult mirrorResult)
        {
            if (mirrorResult.AccountsFailed > 0)
            {
                LogWarn(Resources.Failed_to_mirror_0, mirrorResult.AccountsFailed.QuantStr(Resources.account));
                LogWarn("The following accounts failed to mirror:");

                // Counts names logged so far. The loop breaks after the fourth name, and an empty
                // name is logged with a placeholder message.
                int count = 1;
                foreach (string accountName in mirrorResult.accountNamesThatFailedToMirror)
                {
                    if (!accountName.IsNullOrEmpty())
                    {
                        LogWarn(accountName);
                    }
                    else
                    {
                        LogWarn("Unable to retrieve account name.");
                    }

                    if (count >= 4)
                    {
                        break;
                    }
                    count++;
                }
                if (mirrorResult.accountNamesThatFailedToMirror.Count > 4)
                {
                    LogWarn("There are an additional {0} accounts that failed to mirror.",
                        mirrorResult.accountNamesThatFailedToMirror.Count - 4);
                    LogWarn("Please see the logs for the additional account names.");
                }
                LogWarn("Mirror task completed with warnings.");
            }
            else
            {
                LogInfo(Resources.Mirror_done);
            }
        }

	    /// <summary>
	    /// Returns the mirror's storage status only when every check passes; otherwise it returns
	    /// default. The extra storage server proxy is disposed on every path, either in the null
	    /// branch or in the finally block.
	    /// </summary>
	    private DataStorageStatus PrepareMirrorServer()
	    {
		    LogDebug("Getting mirror proxy");
		    var smss = SSGlobals.GetMirrorProxyEvenIfDisabled<IStorageServerService>(true);

		    if (MirrorDataService == null || smss == null)
		    {
			    LogWarn(Resources.MirrorServer_is_not_available_please_check_mirror_configuration);
			    TaskMessage = Resources.MirrorServer_is_not_available_please_check_mirror_configuration;

			    smss?.Dispose();
			    return default;
		    }

		    // for upgrades only
		    if (SSGlobals.Settings.MirrorUser.SameText("admin"))
		    {
			    // With the admin mirror user, this server's keys for that user are passed through
			    // RemoveUserKeys and then sent to the mirror before any checks run.
			    var tempDict = SSGlobals.DataKeyManager.GetKeys(SSGlobals.Settings.MirrorUser).RemoveUserKeys();
			    smss.SetKeys(tempDict);
		    }

		    DataStorageStatus mirrorPendingUpgradeStatus;

		    try
		    {
			    // Any accounts listed here abort the run. GetAccountsPendingUpgrade has already
			    // queued an event naming them.
			    mirrorPendingUpgradeStatus = GetAccountsPendingUpgrade();

			    // abort if there are accounts on the mirror that need to be upgraded before continuing
			    if (mirrorPendingUpgradeStatus.AccountsToUpgrade.Any())
			    {
				    LogInfo(Resources.There_are_accounts_on_the_mirror_server_that_must_still_be_upgraded_mirror_aborted);
				    return default;
			    }

			    // Certificate validation runs before the version check. Its exceptions reach the
			    // catch below and become the task message.
			    ValidateMirrorServerCertificate(smss);

			    if (!VerifyPlatformVersionMatch(smss))
			    {
				    LogError("MirrorServer at {0} has a version incompatibility. Please update the MirrorServer.", SSGlobals.Settings.MirrorIPAndPort);

				    return default;
			    }
		    }
		    catch (Exception ex)
		    {
			    // A NotImplementedException from any of these remote calls is read as an outdated
			    // mirror build. Any other exception is reported as the mirror being unavailable.
			    TaskMessage = ex is NotImplementedException
				    ? $"MirrorServer at {SSGlobals.Settings.MirrorIPAndPort} is outdated. Please update the MirrorServer."
				    : string.Format(Resources.MirrorServer_at_x_is_not_available_e, SSGlobals.Settings.MirrorIPAndPort, ex.Message);

			    LogException(LogLevel.Warn, TaskMessage, ex);

			    return default;
		    }
		    finally
		    {
			    smss.Dispose();
		    }

		    return mirrorPendingUpgradeStatus;
	    }

	    /// <summary>
	    /// Does nothing while the window is still open. Otherwise it logs when the window reopens
	    /// and marks the task done so the closed window is not reported as a failure.
	    /// </summary>
	    private void ResheduleIfMirrorWindowClosed(DateTime now)
	    {
			if (now < this.stopTime)
				return;

			// Next opening is today's start time, or tomorrow's if that time has already passed.
			// For example, at 07:00 with a start of 22:00, it reopens today at 22:00; with a start
			// of 06:00, it reopens tomorrow at 06:00.
			var stopTime = now.Date + SSGlobals.Settings.MirrorScheduleStart;
			if (stopTime < now)
				stopTime = stopTime.AddDays(1);

			LogInfo(Resources.Mirror_window_has_closed_and_will_re_open_at_x, stopTime.TimeOfDay);
	        isTaskDone = true;
        }

        /// <summary>
        /// Logs totals for files and bytes, then queues a MirrorSummaryEventArgs. Duration is
        /// measured from construction, while the speed in the log is measured from TaskStartTime.
        /// </summary>
        private void LogMirrorSummary(DateTime now, MirrorResult mirrorResult)
        {
            var lastError = mirrorResult.LastError;
            var utcNow = DateTime.UtcNow;
            LogInfo(Resources.Sent_x_in_y, filesSent.QuantStr(Resources.file), dataSent.ToSizeString(), GetProgressTimeAndSpeed(TaskStartTime.Value, utcNow, dataSent));
            
            // Mirror task will complete with warnings in some cases, suppress completion log message
            // because we log a completion message elsewhere where we can do more checks.
            SkipDoneMessage = true;
            // LastError is cut to its first 250 characters. MaxTimeReached records whether the run
            // ended because the window closed.
            var arg = new MirrorSummaryEventArgs
            {
                DataSent = dataSent,
                MaxTimeReached = now >= this.stopTime,
                Accounts = mirrorResult.AccountsMirrored,
                StartedTime = startTime,
                CompletedTime = now,
                Duration = utcNow.Subtract(startTime),
                LastTried = mirrorResult.LastTried,
                LastError = !string.IsNullOrWhiteSpace(lastError) && lastError.Length > 250
                                                  ? lastError.Remove(250)
                                                  : lastError,
                MirrorServer = SSGlobals.Settings.MirrorIPAndPort,
                MirrorServerGuid = SSGlobals.Settings.MirrorServerGuid
            };
            // Queued rather than sent directly; delivery is left to the event manager.
            EventManager.QueueEvent(arg);
        }

        /// <summary>
        /// The stop time is refreshed first so every check during processing uses the current
        /// window. If processing throws, counts are rebuilt from the account statuses gathered so
        /// far.
        /// </summary>
        private MirrorResult MirrorAccounts(IList<AccountStatus> accounts)
        {
            RefreshStopTime();

            var mirrorResult = new MirrorResult();

            try
            {
                (mirrorResult.AccountsMirrored,
                mirrorResult.AccountsFailed,
                 mirrorResult.accountNamesThatFailedToMirror) = ProcessAccounts(accounts);
            }
            catch (OperationCanceledException ex)
            {
                LogException(LogLevel.Warn, "Mirror was cancelled", ex);

                mirrorResult.LastTried = DateTime.UtcNow;
                mirrorResult.LastError = ex.Message;
                // In this path, any account not finished counts as failed, including those never
                // attempted before the exception.
                mirrorResult.AccountsFailed = accounts.Count(a => a.TaskStatus != TaskStatus.Done || a.TaskType == TaskType.Error);
                mirrorResult.accountNamesThatFailedToMirror = accounts.Where(a => a.TaskStatus != TaskStatus.Done || a.TaskType == TaskType.Error).Select(a => a.AccountName).ToList();
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Error,
                             string.Format(Resources.Error_during_mirror_e, ex.Message),
                             ex);

                mirrorResult.LastTried = DateTime.UtcNow;
                mirrorResult.LastError = ex.Message;
                mirrorResult.AccountsFailed = accounts.Count(a => a.TaskStatus != TaskStatus.Done || a.TaskType == TaskType.Error);
                mirrorResult.accountNamesThatFailedToMirror = accounts.Where(a => a.TaskStatus != TaskStatus.Done || a.TaskType == TaskType.Error).Select(a => a.AccountName).ToList();
            }

            return mirrorResult;
        }

        /// <summary>
        /// Result carrier between MirrorAccounts and the logging methods. LastTried and LastError
        /// are set only when account processing threw.
        /// </summary>
        private class MirrorResult
        {
            public int AccountsMirrored { get; set; }
            public int AccountsFailed { get; set; }
            public List<string> accountNamesThatFailedToMirror { get; set; }
            public DateTime? LastTried { get; set; }
            public string LastError { get; set; }
        }

        /// <summary>
        /// Controlled by the CheckDiskSpaceBeforeMirror app setting, which defaults to on. A failed
        /// check terminates the task so the run stops before any account data moves.
        /// </summary>
        private bool MirrorHasSufficientSpace()
        {
            if (AppDotConfig.GetAppSetting<bool>("CheckDiskSpaceBeforeMirror", true))
            {
                if (!SSUtils.CheckDiskSpace(MirrorDataService, SSGlobals.Settings.MirrorIPAndPort, out string message))
                {
                    this.LogError(message);
                    Terminated = true;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For each account directory, this loads both settings files, applies the filters, pushes
        /// the account's settings to the mirror and queues eligible accounts. An account that
        /// throws is removed from accountDirs. The result is ordered by priority key.
        /// </summary>
        private IList<AccountStatus> GatherAccountsToMirror(IList<string> accountDirs)
        {
            // Keys are a four-digit inverted priority followed by the account, so ascending key
            // order puts the highest MirrorPriority first.
            var mirrorList = new SortedList<string, AccountStatus>(accountDirs.Count);

            // Lower-cased recovery part of the mirror's server GUID, used to detect accounts that
            // once came from the mirror.
            var msRecoveryPart = SSGlobals.Settings.MirrorServerGuid.GetGuidRecoveryPart()?.ToLowerInvariant() ?? "";
            var retries = SSGlobals.Settings.MirrorRetries;

            var countFailedAttemptToMirror = 0;
            // Iterates backwards so RemoveAt in the catch block does not shift entries that have
            // not been visited yet.
            for (int i = accountDirs.Count - 1; i >= 0; i--)
            {
                var account = accountDirs[i];
                try
                {
                    LogDebug("Updating settings for account {0}", account);

                    var accountPath = AccountManager.GetAccountDirectory(account);

                    var localSettingsFile = Formatting.CombinePath(accountPath, "LocalSettings.txt");
                    if (!File.Exists(localSettingsFile))
                    {
                        LogDebug("Unable to mirror account {0} since local settings file cannot be found ({1})", accountPath, localSettingsFile);
                        continue;
                    }
                    // Assigns the shared localSettings field, which is read again below when
                    // settings are pushed to the mirror.
                    localSettings = LocalSettings.GetOrCreate(localSettingsFile, account);

	                if (localSettings.MoveCopyInProgress)
	                {
		                LogDebug("Account Move or Copy task has not finished, filtering out account");
		                continue;
	                }

	                // A leftover Bak64 folder blocks the account, and the warning tells the
	                // operator to remove it by hand.
	                if (Directory.Exists(Formatting.CombinePath(accountPath, "Bak64")))
	                {
		                LogWarn("Unable to mirror account {0} since the bak64 folder is still present. You have to manually delete this folder, or if it is a orphan account, delete the account folder. ", accountPath);
		                continue;
	                }

	                var accountSettingsFile = Formatting.CombinePath(accountPath, "Settings.txt");
	                if (!File.Exists(accountSettingsFile))
					{
						LogDebug("Unable to mirror account {0} since account settings file cannot be found ({1})", accountPath, accountSettingsFile);
						continue;
	                }

	                accountSettings = AccountSettings.GetOrCreate(accountSettingsFile, account);

                    // Filtering applies only when both key and value are set. For example, Filter
                    // "Settings.AccountGroup=Sales" keeps accounts whose AccountGroup in
                    // Settings.txt starts with "Sales", with case ignored.
                    var filterKey = this.filterKey;
                    if (!Formatting.IsNullOrEmpty(filterKey))
                    {
                        var filterValue = this.filterValue;
                        if (!Formatting.IsNullOrEmpty(filterValue))
                        {
                            LogDebug("Account filterKey '{0}' and filterValue '{1}' are set", filterKey, filterValue);

                            string settingValue;

                            // use the account settings if specified, otherwise default to the local settings
                            if (this.filterSettingsFile.SameText(Path.GetFileNameWithoutExtension("Settings.txt")))
                            {
                                if (!accountSettings.TryGetValue(filterKey, out settingValue))
                                {
                                    LogDebug("Account settings could not return value for '{0}', filtering out account", filterKey);
                                    continue;
                                }
                            }
                            else
                            {
                                if (!localSettings.TryGetValue(filterKey, out settingValue))
                                {
                                    LogDebug("Local settings could not return value for '{0}', filtering out account", filterKey);
                                    continue;
                                }
                            }

                            // Prefix match: a value of "Sales" keeps "SalesEast" but drops "East
                            // Sales". An empty setting value is always filtered out.
                            if (settingValue.IsNullOrEmpty() || !settingValue.StartsWith(filterValue, StringComparison.OrdinalIgnoreCase))
                            {
                                LogDebug("Account settingValue was '{0}', filtering out account", settingValue);
                                continue;
                            }
                        }
                    }

                    // ServerGuids is preferred, with HomeServerGuid as a fallback, as the list of
                    // servers the account has lived on.
                    var serverGuids = (accountSettings.GetValueOrDefault("ServerGuids") ??
                                       accountSettings.GetValueOrDefault("HomeServerGuid") ?? string.Empty);

                    var accountName = accountSettings.GetValueOrDefault("AccountName") ?? string.Empty;

                    //Check to see if the account originated from the mirror server and do not mirror, unless opt-in.
                    if (serverGuids.Contains
                        (msRecoveryPart) && !AppDotConfig.GetAppSetting<bool>("MirrorCrossoverAccounts", false))
                    {
						// These skipped accounts are counted for the summary log line after the
						// loop.
						LogDebug("Account {0} originated from the mirror server at some stage, Server GUIDs : {1}", GroupAccountName, serverGuids);
						countFailedAttemptToMirror++;
                        continue;
                    }

                    if (accountSettings.MirroringEnabled)
					{
						// Inverts priority into a sortable number. For example, MirrorPriority 10
						// gives 89, key "0089" plus the account. Priorities above 99 all give 0,
						// so they sort together at the front.
						var priority = 99 - Math.Min(accountSettings.MirrorPriority, 99);
						var isGen3 = accountSettings.Generation == 3;

						// SortedList.Add throws on a duplicate key, such as the same account
						// directory on two volumes. The catch below then logs it and removes that
						// entry.
						mirrorList.Add(priority.ToString("D4") + account, new AccountStatus(account, isGen3, retries, accountName));
					}
					else
					{
						LogDebug("Mirroring has been disabled for account {0}", GroupAccountName);
					}
					// Runs for disabled accounts too, so the mirror still receives current
					// settings for every account that passed the filters.
					if (accountSettings != null)
                    {
						LogDebug("Updating account details on mirror server for {0}", GroupAccountName);

						// Sends the data key cached for the account GUID, both settings files as
						// text, and an extra StorageServerIpPort line that tells the mirror this
						// server's public address.
						MirrorAccountService.UpdateAccount
						(Globals.CallContext,
							account,
							SSGlobals.DataKeyCache.GetValueOrDefault(accountSettings.AccountGuid),
							accountSettings.DataOnDisk.FromUtf8(),
							localSettings.DataOnDisk.FromUtf8() +
							$"\r\nStorageServerIpPort={Globals.Host.ToIpPort(Globals.BaseSettings.PublicPort)}");
                    }
                }
                catch (Exception ex)
                {
                    LogException(LogLevel.Error,
                                 string.Format(Resources.Unable_to_update_settings_for_account_x, account),
                                 ex);

                    // Removes the failed account from the caller's list. It is also left out of
                    // the returned queue.
                    accountDirs.RemoveAt(i);
                }
            }

            // Clears the shared field so later code does not see the last account's settings.
            accountSettings = null;

            if (countFailedAttemptToMirror > 0)
            {
                LogInfo("{0} not updated on the mirror because the account originated from that server at some stage.",
                    countFailedAttemptToMirror + (countFailedAttemptToMirror > 1 ? " accounts were" : " account was"));
            }

            // Values come out in key order, highest priority first.
            return mirrorList.Values;
        }

        /// <summary>
        /// Sends this server's backup zip files to the mirror, but only when a backup has been
        /// flagged as pending and no account filter is active. Failures are logged as warnings, and
        /// the pending flag is cleared either way.
        /// </summary>
        private void BackupServerFilesToMirror()
        {
            // Counters are reset here, before accounts are processed, so the summary covers backup
            // files and account data together.
            dataSent = filesSent = 0;
            // Stored globally because GatherAccountsToMirror and the file filter below both need
            // the mirror's recovery part.
            SSGlobals.Settings.MirrorServerGuid = MirrorDataService.GetServerGuid();

            if (SSGlobals.MustMirrorServerBackupFiles && Formatting.IsNullOrEmpty(filterKey))
            {
				try
				{
					ssFactory.CreateServerBackupHelper().BackupServerFiles(false, false);

					// Use the mirror server's recovery GUID part to identify and exclude recovery files
					var msRecoveryPart = SSGlobals.Settings.MirrorServerGuid.GetGuidRecoveryPart();
					// Top-level zip files only, excluding ProgramFiles.zip and any backups whose
					// name contains the mirror's own recovery part.
					var filesToSend    = Globals.BaseSettings.ServerBackupPath
												.GetEntries(ReturnDirectories.FilesOnly, SearchOption.TopDirectoryOnly)
												.Where(file => file.ExtensionIs(".zip") &&
															   !file.Name.Equals("ProgramFiles.zip") &&
															   !file.Name.Contains(msRecoveryPart))
												.ToList();
					if (filesToSend.Count > 0)
					{
                        using (var serverBackupOperation = new TelemetryClient(SPService.TelemetryConfiguration).StartOperation(new DependencyTelemetry("Mirror", null, "Sending Backups", null)))
                        {
                            SetMessageAndLog("Sending {0} to MirrorServer at {1}", filesToSend.Count.QuantStr("server backup"), SSGlobals.Settings.MirrorIPAndPort);

                            using (var scss = SPProxyFactory.Instance.GetProxy<ICommonServerService>(SSGlobals.Settings.MirrorIP,
                                                                                                     SSGlobals.Settings.MirrorPort,
                                                                                                     "admin",
                                                                                                     SSGlobals.Settings.AdminPass,
                                                                                                     SSGlobals.Settings.IntraPlatformSslOnly))
                            {
                                Stream mirrorServerStream = null;
                                // The stream is supplied by the transaction. Each file is written
                                // as an Int64 name length, the UTF-8 "FileName=" record, an Int64
                                // file length, then the file bytes.
                                using (ITransaction tr = scss.StoreFilesFromSegments(ref mirrorServerStream))
                                {
                                    foreach (var file in filesToSend)
                                    {
                                        var dataToSend = ("FileName=" + file.Name.GetRecoveryFileName()).ToUtf8();
                                        mirrorServerStream.WriteInt64(dataToSend.Length);
                                        mirrorServerStream.Write(dataToSend);

                                        using (var fileStream = file.FullPath.ReadUncachedFile())
                                        {
                                            mirrorServerStream.WriteInt64(fileStream.Length);
                                            fileStream.CopyTo(mirrorServerStream);
                                            dataSent += fileStream.Length;
                                        }

                                        filesSent++;
                                    }

                                    // A zero length marks the end of the file list.
                                    mirrorServerStream.WriteInt64(0);
                                    // Set only after every file and the terminator are written. If
                                    // an exception occurs first, the transaction is disposed
                                    // without being completed.
                                    tr.Completed = true;
                                }
                            }
                        }
					}
				}
				catch (RemoteServerException rsex)
				{
					Logger.Warn(Resources.MirrorServer_could_not_save_server_backup_files_e, rsex.Message);
				}
				catch (Exception ex)
				{
					LogException(LogLevel.Warn,
					             string.Format(Resources.Could_not_send_server_backup_files_to_mirror_server_e, ex.Message),
					             ex);
				}

		        // Cleared even when sending failed, so backups are not sent again until something
		        // sets the flag.
		        SSGlobals.MustMirrorServerBackupFiles = false;
            }
        }

		/// <summary>
		/// Stores the mirror's client protocol major versions in SSGlobals, then compares the
		/// DataIndex, ClientIndex and ChunkedCompression versions of both servers. A mismatch puts
		/// the reported requirement in the task message and returns false.
		/// </summary>
		private bool VerifyPlatformVersionMatch(IStorageServerService mirrorServerService)
		{
			var versions = mirrorServerService.GetSupportedVersions().ToNameValueList();

			// Get the client protocol version on the mirror server version
			if (versions.TryGetValue("ClientProtocol", out var clientProtocolVersionStr) &&
				Version.TryParse(clientProtocolVersionStr, out var clientProtocolVersion))
			{
				// Only the major part is kept; a reported "3.1" is stored as 3. Missing or
				// unparsable values leave the global unchanged.
				SSGlobals.MirrorServerClientProtocolVersion = clientProtocolVersion.Major;
			}

			// Get the Gen3 client protocol version on the mirror server version
			if (versions.TryGetValue("ClientProtocolGen3", out var clientProtocolVersionStrGen3) &&
			    Version.TryParse(clientProtocolVersionStrGen3, out var clientProtocolVersionGen3))
			{
				SSGlobals.MirrorServerClientProtocolVersionGen3 = clientProtocolVersionGen3.Major;
			}

			var sourceServerVersions = SSGlobals.GetSupportedVersions().ToNameValueList();
			string requirement;
			if (!SSUtils.CompareSupportedVersions
			    (sourceServerVersions,
				versions,
				new[]
				{
					"DataIndex",
					"ClientIndex",
					"ChunkedCompression"
				},
				out requirement))
			{
                LogWarn(requirement);
                TaskMessage = "MirrorServer version mismatch. " + requirement;
				return false;
			}

			return true;
		}

		/// <summary>
		/// With the admin mirror user, this server's certificate file is sent to the mirror when
		/// the mirror presents a different certificate. With any other user, the mirror's
		/// certificate must share this server's issuer. Failures throw, and PrepareMirrorServer
		/// turns them into an aborted run.
		/// </summary>
		private void ValidateMirrorServerCertificate(IStorageServerService mirrorServerService)
		{
			// The remote certificate can be null if the two services are on the same machine and there is no proxy.
			X509Certificate2 cert = ((BaseProxy)mirrorServerService).PeerCertificate;

			// A null certificate skips both checks.
			if (SSGlobals.Settings.MirrorUser.SameText("admin"))
			{
				if (cert != null && cert.GetCertHashString() != Globals.ServerCertificate.Thumbprint)
				{
					string certFileName = Path.GetFileName(Globals.BaseSettings.ServerCertFile);
					if (certFileName == null)
					{
						throw new InvalidOperationException("Unable mirror  until this StorageServer has received a valid certificate");
					}

					byte[] certificate = File.ReadAllBytes(Formatting.CombinePath(Globals.SettingsFolder, certFileName));
					LogInfo("Sending SSL certificate to MirrorServer");

					if (!mirrorServerService.SaveCertificate(certFileName, certificate))
					{
						throw new ApplicationException("Unable to send SSL certificate to MirrorServer");
					}
				}
			}
			else
			{
				if (cert != null && !Certificates.IssuerMatches(cert, Globals.ServerCertificate))
				{
					throw new System.Security.SecurityException($"The SSL certificate for the MirrorServer is signed by a diiferant issuer than this server");
				}
			}
		}

	    /// <summary>
	    /// Asks the mirror for its storage status. When accounts there still need upgrading, it
	    /// queues an event naming them and sets the task message; the caller decides whether to
	    /// abort.
	    /// </summary>
	    private DataStorageStatus GetAccountsPendingUpgrade()
	    {
		    message = "Checking MirrorServer for accounts that need to be upgraded";
		    DataStorageStatus mirrorStatus = MirrorDataService.GetMirrorDataStorageStatus();
		    if (mirrorStatus.AccountsToUpgrade.Count > 0)
		    {
			    EventManager.QueueEvent(new SendAccountGuidsArgs { GroupAccountNames = mirrorStatus.AccountsToUpgrade });

			    TaskMessage = Resources.There_are_accounts_on_the_mirror_server_that_must_still_be_upgraded_mirror_aborted;
		    }

		    return mirrorStatus;
	    }

	    #region - Account Status
	    /// <summary>
	    /// Queued accounts are processed again on each pass while attempts remain; Done accounts
	    /// are never revisited.
	    /// </summary>
	    private enum TaskStatus
	    {
		    Queued,
		    Done
	    }

	    /// <summary>
	    /// How an account is mirrored. Unknown until GetMirrorTaskType decides, after which the
	    /// decision is cached on the account for later passes.
	    /// </summary>
	    private enum TaskType
	    {
		    Copy,
		    Sync,
		    Skip,
		    Error,
		    Unknown
	    }

	    /// <summary>
	    /// Per-account progress through ProcessAccounts. Index sync and data sync failures draw on
	    /// the same attempt budget.
	    /// </summary>
	    private class AccountStatus
	    {
		    private int attempts;

		    public AccountStatus(string account, bool isGen3, int retries, string accountName)
		    {
			    // One first attempt plus the configured retries. For example, MirrorRetries 2
			    // allows three attempts.
			    this.attempts = retries + 1;

			    Account = account;
			    IsGen3 = isGen3;
			    TaskStatus = TaskStatus.Queued;
			    TaskType = TaskType.Unknown;
			    AccountName = accountName;
		    }

		    public string Account { get; }
            public string AccountName { get; }
		    public bool IsGen3 { get; }
		    public TaskStatus TaskStatus { get; set; }
		    public TaskType TaskType { get; set; }
		    public bool IndexSync { get; set; }

		    /// <summary>
		    /// False once all attempts are used. A Queued account in that state counts as failed.
		    /// </summary>
		    public bool MayAttempt
		    {
			    get { return this.attempts > 0; }
		    }

		    public void UseAttempt()
		    {
			    this.attempts--;
		    }
	    }
	    #endregion

	    /// <summary>
	    /// An AccountGuid task parameter is used only when every entry is a GUID. For example,
	    /// "guidA,notaguid" falls back to scanning every storage volume for top-level directories
	    /// named by a GUID.
	    /// </summary>
	    private List<string> GetAccountDirectories()
        {
            var accountGuidParam = AccountDirsFromParameter();

            if (accountGuidParam.Any())
            {
                if (accountGuidParam.TrueForAll(account => account.IsGuid()))
                {
                    LogDebug("Using accounts specified by paramater");
                    return accountGuidParam;
                }
            }

            LogDebug("Using account directories");
            var dirsToMirror = new List<string>();
            foreach (var volume in SSGlobals.Settings.StorageVolumes)
            {
                var dirs = volume.GetEntries(ReturnDirectories.DirsOnly,
                                             SearchOption.TopDirectoryOnly,
                                             dir => dir.IsDirectory && dir.Name.IsGuid());

                dirsToMirror.AddRange(dirs.Select(entry => entry.Name));
            }
            return dirsToMirror;
        }

	    /// <summary>
	    /// Returns an empty list when the parameter is absent; otherwise the parameter is split as
	    /// CSV.
	    /// </summary>
	    private List<string> AccountDirsFromParameter()
        {
            if (!taskParams.TryGetValue("AccountGuid", out string accountGuidStr))
			{
				return new List<string>();
			}

	        return CSV.CSVtoList<string>(accountGuidStr);
        }

        /// <summary>
        /// Reading this property attempts the activity login for the mirror activity type. A
        /// refused login sets the task message and returns true.
        /// </summary>
        public bool AlreadyMirroring
        {
            get
            {
                if (!activityManager.AccountLogin(activityType, this))
                {
                    TaskMessage = Resources.Mirror_or_Mirror_Restore_already_in_progress;
                    return true;
                }

                return false;
            }
        }

	    /// <summary>
	    /// Parses the "Filter" parameter of the form key=value or file.key=value. For example,
	    /// "Settings.AccountGroup=Sales" sets filterSettingsFile to "Settings", filterKey to
	    /// "AccountGroup" and filterValue to "Sales". Without '=', filterKey keeps the whole text
	    /// and filterValue stays null.
	    /// </summary>
	    private void ApplyAnyMirrorFilter()
	    {
		    if (taskParams.TryGetValue("Filter", out filterKey))
		    {
			    string[] filters = filterKey.Split('=');
			    if (filters.Length > 1)
			    {
				    filterKey = filters[0];
				    filterValue = filters[1];
				    LogInfo(Resources.Only_mirror_accounts_that_x_starts_with_y, filterKey, filterValue);
				    // A dotted key names the settings file first. Only the first two dot-separated
				    // parts are used.
				    if (filterKey.Contains("."))
				    {
					    filters = filterKey.Split('.');
					    filterSettingsFile = filters[0];
					    filterKey = filters[1];
				    }
			    }
		    }
	    }

	    /// <summary>
	    /// A catch-up run needs a CatchupDir parameter; without one the exception ends Execute. The
	    /// directory is created up front, and sync tasks receive it later.
	    /// </summary>
	    private bool IsMirrorCatchup()
        {
            if (taskParams.ContainsKey("MirrorStartType") && taskParams["MirrorStartType"] == "MirrorCatchup")
            {
                if (!taskParams.TryGetValue("CatchupDir", out catchupDir))
                {
                    throw new Exception(Resources.Mirror_catch_up_target_directory_not_specified);
                }

                Directory.CreateDirectory(catchupDir);
                mirrorCatchup = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Makes passes over the queue. Each pass handles every account that still has work, then
        /// waits MirrorPauseBetweenRetries seconds before retrying failures. It stops early on
        /// termination, when the window closes or when the retry wait is cut short. Returns counts
        /// of mirrored and failed accounts and the failed account names.
        /// </summary>
        private (int accountsMirrored, int accountsFailed, List<string> accountNamesThatFailedToMirror) ProcessAccounts(ICollection<AccountStatus> accounts)
        {
            // An account still has work while it is Queued and has attempts left.
            bool WorkRemaining(AccountStatus status) =>
                status.TaskStatus == TaskStatus.Queued && status.MayAttempt;

            // dataPosition serves as the progress counter of accounts handled in this pass.
            dataPosition = 0;

            var queueCount = accounts.Count(WorkRemaining);

            LogDebug("Processing '{0}' of '{1}' accounts", queueCount, accounts.Count);

            bool workerStopped;
            while (accounts.Any(WorkRemaining))
            {
                // Snapshot of the pass, so status changes made during the loop do not alter what
                // this pass visits.
                var workingAccounts = accounts.Where(WorkRemaining).ToList();

                workerStopped = false;
                foreach (var account in workingAccounts)
                {
                    // Both checks sit before each account, so a closed window stops new work but
                    // never interrupts an account already in progress.
                    if (Terminated)
                        break;

                    if (DateTime.Now >= this.stopTime)
                        break;

                    dataPosition++;

                    // Progress text only when more than one account was queued. For example, "3
                    // remaining of 5".
                    var progress = queueCount > 1 ? Resources.x_remaining_of_y.FormatWith(accounts.Count(WorkRemaining), queueCount) : null;

                    // The task type is decided once per account and stored, so later passes reuse
                    // the decision without querying the mirror again.
                    var taskType = account.TaskType != TaskType.Unknown ? account.TaskType : (account.TaskType = GetMirrorTaskType(account.Account));
                    // True only after a successful index sync. That ends this pass at once and
                    // starts a new one without the retry wait, so the same account goes on to its
                    // data sync.
                    workerStopped = ProcessTaskType(taskType, account, progress);
                    if (workerStopped)
                    {
	                    break;
                    }
                }

                // Reached when a pass ends normally or was stopped by termination or the window;
                // all three conditions are checked again before waiting.
                if (!workerStopped)
                {
	                if (!accounts.Any(WorkRemaining) || this.Terminated || DateTime.Now >= this.stopTime)
					{
						break;
					}

	                int retryPauseTime = SSGlobals.Settings.MirrorPauseBetweenRetries;
	                this.SetMessageAndLog(Resources.Waiting_x_seconds_to_retry_y_that_failed_to_mirror
		                .FormatWith(retryPauseTime, accounts.Count(WorkRemaining).QuantStr(Resources.account)));
	                if (!AwaitForRetry(retryPauseTime))
						break;
                }
            }

            // Skip and Error accounts end as Done but are not counted as mirrored. Error accounts
            // are counted as failed instead.
            var accountsMirrored = accounts.Count(status => status.TaskStatus == TaskStatus.Done && (status.TaskType == TaskType.Copy || status.TaskType == TaskType.Sync));
            // Accounts still Queued with attempts left, for example those cut off by the window,
            // count as neither mirrored nor failed.
            var accountsFailed = accounts.Count(status => (status.TaskStatus == TaskStatus.Queued && !status.MayAttempt) ||
                                                          status.TaskType == TaskType.Error);

            var accountNamesThatFailedToMirror = accounts.Where(status => (status.TaskStatus == TaskStatus.Queued && !status.MayAttempt) ||
                                                          status.TaskType == TaskType.Error).Select(x => x.AccountName).ToList();

            return (accountsMirrored, accountsFailed, accountNamesThatFailedToMirror);
        }

        /// <summary>
        /// Runs one step for an account and updates its status. Copy and data sync mark Done on
        /// success, and every failure uses an attempt. Returns true only after a successful index
        /// sync; otherwise it returns false.
        /// </summary>
        private bool ProcessTaskType(TaskType taskType, AccountStatus account, string messagePrefix)
        {
            var accountGuid = account.Account;

            switch (taskType)
            {
                case TaskType.Copy:
                    LogDebug("Account {0} will copy", accountGuid);
                    if (this.DoMirrorCopyTask(accountGuid, messagePrefix))
                    {
                        LogDebug("Account {0} copy success", accountGuid);
                        account.TaskStatus = TaskStatus.Done;
                    }
                    else
                    {
                        LogDebug("Account {0} copy failure", accountGuid);
                        account.UseAttempt();
                    }

                    break;

                // Sync is two steps across passes: the index first, then the data. IndexSync
                // records that the first step is finished.
                case TaskType.Sync:
                    if (!account.IndexSync)
                    {
                        LogDebug("Account {0} will index-sync", accountGuid);
                        account.IndexSync = this.DoMirrorSyncIndex(accountGuid, account.IsGen3, messagePrefix);
                        if (account.IndexSync)
                        {
                            LogDebug("Account {0} index-sync success", accountGuid);
                            // If succeeded, jump out to allow creating/executing new tasks
                            return true;
                        }

                        LogDebug("Account {0} index-sync failure", accountGuid);
                        account.UseAttempt();
                    }
                    else
                    {
                        LogDebug("Account {0} will data-sync", accountGuid);
                        if (this.DoMirrorSyncData(accountGuid, account.IsGen3, messagePrefix))
                        {
                            LogDebug("Account {0} data-sync success", accountGuid);
                            account.TaskStatus = TaskStatus.Done;
                        }
                        else
                        {
                            LogDebug("Account {0} data-sync failure", accountGuid);
                            account.UseAttempt();
                        }
                    }

                    break;

                // Nothing to send, so the account is finished without an attempt.
                case TaskType.Skip:
                    account.TaskStatus = TaskStatus.Done;
                    break;

                // Finished here so it is not retried; ProcessAccounts still counts it as failed.
                case TaskType.Error:
                    account.TaskStatus = TaskStatus.Done;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }


            return false;
        }

        /// <summary>
        /// Checks run in a fixed order. A missing folder or an account at version 5 on the mirror
        /// gives Error. No local backups gives Skip. A catch-up run gives Sync. An account with no
        /// backups on the mirror gives Copy. A known data key gives Sync. Otherwise the account is
        /// copied only when it has new backups and was last mirrored at least
        /// MirrorWaitDaysBeforeCopy days ago; in every other case it is skipped.
        /// </summary>
        private TaskType GetMirrorTaskType(string account)
        {
		    LogDebug("Getting mirror task type for account '{0}'", account);

		    var accountPath = AccountManager.GetAccountDirectory(account);
            if(!Directory.Exists(accountPath))
            {
                LogInfo("Unable to mirror account {0} since the account folder no longer exists", account);
                return TaskType.Error;
            }
		    var indexPath = Formatting.CombinePath(accountPath, "Backups");

		    var indexedBackups = BackupInfo.GetBackups(indexPath);
		    // Date of the last indexed backup, or MinValue when the Backups folder lists none.
		    var latestSourceIndexedDataDate = indexedBackups.Count > 0 ? indexedBackups.LastItem().Date : DateTime.MinValue;

		    // Remote call to the mirror. It runs before the version check because that check uses
		    // the mirror's account version.
		    var accountStatus      = MirrorAccountService.GetAccountStatus(account);
			var accountVersion = accountStatus.AccountVer;
			var latestMirrorDataDate = accountStatus.LastBackupDate ?? DateTime.MinValue;

			if (accountVersion == 5)
			{
				LogInfo("Account {0} is version 5 and needs to be upgraded before mirroring", account);
				return TaskType.Error;
			}

		    // If the source server has no indexed data - then skip mirroring for this account
		    if (latestSourceIndexedDataDate == DateTime.MinValue)
		    {
			    LogDebug("Account {0} has no backup data to mirror", account);
			    return TaskType.Skip;
		    }

		    if (mirrorCatchup) // For now - sync all in scheduled mirror catch-ups
		    {
			    return TaskType.Sync;
		    }

			// If no account on the mirror - copy all
			if (latestMirrorDataDate == DateTime.MinValue)
		    {
			    // The mirror has no backups for this account, so everything is copied.
			    return TaskType.Copy;
		    }

		    // If the mirror has the data key - update indexes only
		    var containsDataKey = SSGlobals.DataKeyCache.ContainsKey(account) || accountStatus.DataKey.SafeLength() > 0;
		    // The key may be known locally in the cache or returned by the mirror; either one
		    // allows a sync.
		    if (containsDataKey)
		    {
			    return TaskType.Sync;
		    }

			/*
			 * Scenario wherein the data key for the first account has already been retrieved,
			 * yet the second account doesn't have mirror copy and the last backup date > last mirror date.
			 * Since the data key is present for the first account, it has been skipped without any further checks.
			 */
		    var localSettingsPath = Formatting.CombinePath(accountPath, "LocalSettings.txt");
		    var localSettings = LocalSettings.GetOrCreate(localSettingsPath, account);
		    // Example: with MirrorWaitDaysBeforeCopy 7, an account with newer backups last
		    // mirrored 10 days before startTime is copied. At 3 days it is skipped and logged.
		    // With no newer backup it is skipped without a log line.
		    if (localSettings.LastBackupDate > localSettings.LastMirrorDate)
		    {
			    // last mirror was more than x (config) days ago - fair to copy then
			    if (startTime.Subtract(localSettings.LastMirrorDate).TotalDays >= SSGlobals.Settings.MirrorWaitDaysBeforeCopy)
				{
					// The full copy is the fallback when a sync cannot run without the data key.
					return TaskType.Copy;
				}

			    // otherwise skip this account because the data key is not present
				try
				{
					// Settings are read only to build a readable "group + separator + name" for
					// the log; any failure falls back to logging the account GUID.
					var accountSettingsPath = Formatting.CombinePath(accountPath, "Settings.txt");
					var accountSettings = AccountSettings.GetOrCreate(accountSettingsPath, account);
					string accountName = $@"{accountSettings.AccountGroup}{Globals.GroupAccountSeparator}{accountSettings.AccountName}";
					LogInfo("Skipping mirror for account {0}, data key not present", accountName);
				}
				catch (Exception)
				{
					LogInfo("Skipping mirror for account {0}, data key not present", account);
				}
		    }
		    return TaskType.Skip;
        }

        /// <summary>
        /// Copies a whole account to the mirror by running a CopySend task against it. Returns true
        /// on success. A canceled operation is rethrown so MirrorAccounts can record it; every
        /// other error is logged and returns false, which uses an attempt.
        /// </summary>
        private bool DoMirrorCopyTask(string account, string messagePrefix)
		{
			try
			{
				// Fresh task ID per attempt. StorageServer names the mirror as the destination,
				// and MirrorSend flags the copy as a mirror send.
				var taskParams = new Dictionary<string, string>
				{
					["TaskID"]        = Guid.NewGuid().ToString(),
					["AccountGuid"]   = account,
					["StorageServer"] = SSGlobals.Settings.MirrorIPAndPort,
					["MirrorSend"]    = "true"
				};

				// The admin mirror user needs no move credentials. For any other user, the
				// password is passed through EncryptWithAesCBC with the account GUID before it
				// goes into the parameters.
				if (!SSGlobals.Settings.MirrorUser.SameText("admin"))
				{
					taskParams["MoveUser"]     = SSGlobals.Settings.MirrorUser;
					taskParams["MovePassword"] = SSGlobals.Settings.MirrorPassword.EncryptWithAesCBC(account);
				}

				using (var send = new CopySend(taskParams))
				{
					if (messagePrefix != null)
					{
						send.MessagePrefix = messagePrefix;
					}

					// Lets the copy pick up the mirror throttle schedule while it streams.
					send.OnGetNewMaxBytesPerSecond = GetNewMaxBytesPerSecond;
					send.Initialise(account);
					send.Execute();

			        // A terminated copy stops the whole mirror and skips Finalise.
			        if (send.Terminated)
			        {
				        Terminated = true;
				        return false;
			        }

					send.Finalise();
				}

				return true;
			}
			catch (OperationCanceledException ex)
			{
				Logger.Warn(ex, @"Mirror was manually cancelled: " + ex.Message);
				throw;
			}
			catch (TimeoutException ex)
			{
				Logger.Warn(ex, "Time-out error while copying files: " + ex.Message);
			}
			catch (RemoteServerException ex)
			{
				// Status 423 is logged as an informational skip rather than a warning, but the
				// method still returns false and uses an attempt.
				if (ex.StatusCode == 423)
				{
					LogInfo(@"Skipping account: " + ex.Message);
				}
				else
				{
					Logger.Warn(ex, @"MirrorServer aborted the mirror: " + ex.Message);
				}
			}
			catch (SocketException ex)
			{
				Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
				if (ex.SocketErrorCode == SocketError.ConnectionRefused)
				{
					Logger.Warn(@"The MirrorServer at {0} does not seem to be running", SSGlobals.Settings.MirrorIPAndPort);
				}
				// Drops the cached proxies so the next account reconnects instead of reusing a
				// broken connection.
				this.DisposeConnections();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
				this.DisposeConnections();
			}

			return false;
		}

		/// <summary>
		/// Chooses the Gen3 or Gen1 index sync task based on the generation recorded in account
		/// settings.
		/// </summary>
		private bool DoMirrorSyncIndex(string account, bool isGen3, string messagePrefix)
		{
			if (!isGen3)
			{
				return this.Mirror<Gen1.MirrorSyncIndex>(account, messagePrefix);
			}
			else
			{
				return this.Mirror<Gen3.MirrorSyncIndex>(account, messagePrefix);
			}
		}

		/// <summary>
		/// Same generation switch as DoMirrorSyncIndex, for the data step.
		/// </summary>
		private bool DoMirrorSyncData(string account, bool isGen3, string messagePrefix)
		{
			if (!isGen3)
			{
				return this.Mirror<Gen1.MirrorSyncData>(account, messagePrefix);
			}
			else
			{
				return this.Mirror<Gen3.MirrorSyncData>(account, messagePrefix);
			}
		}

	    /// <summary>
	    /// Runs a sync task of type T and reports success only when it finished and was not
	    /// terminated. Error handling matches DoMirrorCopyTask: cancellation is rethrown, and
	    /// socket and general errors also drop the cached connections.
	    /// </summary>
	    private bool Mirror<T>(string account, string messagePrefix)
		    where T : MirrorSyncBase, new()
	    {
		    try
		    {
				var send = this.CreateAndExecuteMirrorSyncTask<T>(account, messagePrefix);
				return !send.Terminated && send.IsTaskDone;
		    }
		    catch (OperationCanceledException ex)
		    {
			    Logger.Warn(ex, @"Mirror was manually cancelled: " + ex.Message);
			    throw;
		    }
		    catch (TimeoutException ex)
		    {
			    Logger.Warn(ex, "Time-out error while mirroring files: " + ex.Message);
		    }
		    catch (RemoteServerException ex)
		    {
			    if (ex.StatusCode == 423)
			    {
				    LogInfo(@"Skipping account: " + ex.Message);
			    }
			    else
			    {
				    Logger.Warn(ex, @"MirrorServer aborted the mirror: " + ex.Message);
			    }
		    }
		    catch (SocketException ex)
		    {
			    Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
			    if (ex.SocketErrorCode == SocketError.ConnectionRefused)
			    {
				    Logger.Warn(@"The MirrorServer at {0} does not seem to be running", SSGlobals.Settings.MirrorIPAndPort);
			    }
			    this.DisposeConnections();
		    }
		    catch (Exception ex)
		    {
			    Logger.Error(ex, string.Format(Resources.Error_while_mirroring_files_e, ex.Message));
			    this.DisposeConnections();
		    }

		    return false;
	    }

	    /// <summary>
	    /// Builds and runs one sync task with this controller's proxies, throttle callback and
	    /// optional catch-up directory. Finalise runs in finally, so bytes and files sent are added
	    /// to the totals even when Execute throws.
	    /// </summary>
	    private T CreateAndExecuteMirrorSyncTask<T>(string account, string messagePrefix)
		    where T : MirrorSyncBase, new()
	    {
		    using (var send = new T())
		    {
			    if (messagePrefix != null)
			    {
				    send.MessagePrefix = messagePrefix;
			    }

			    // Initialise runs before the proxies and throttle callback are attached.
			    send.Initialise(account);
			    send.OnGetNewMaxBytesPerSecond = GetNewMaxBytesPerSecond;
			    send.MirrorAccountService = MirrorAccountService;
			    send.MirrorDataService = MirrorDataService;
				send.InSecureDataService = this.InsecureMirrorDataService;

			    if (this.mirrorCatchup)
			    {
				    send.CatchupDir = this.catchupDir;
			    }

			    // Termination of the sync task carries over to this task, which stops
			    // ProcessAccounts before the next account.
			    try
			    {
				    send.Execute();
			        if (send.Terminated)
			        {
			            Terminated = true;
			        }

				    return send;
			    }
			    finally
			    {
				    // Finalise reports the bytes sent, which drive both the totals and the
				    // telemetry decision.
				    send.Finalise(out long sendFileSize);

				    // Hide telemetry of tasks that sent nothing
				    if (sendFileSize == 0 && SSGlobals.Settings.FilterVerboseEvents)
				    {
						send.HideTelemetry = true;
				    }

				    dataSent += sendFileSize;
				    filesSent += send.FilesSent;
			    }
		    }
	    }

	    /// <summary>
	    /// Waits the given number of seconds in one-second steps and shows a countdown through
	    /// dataPosition. Returns false as soon as the task is terminated or the window closes;
	    /// otherwise it returns true. Example: a pause of 30 means up to 30 checks.
	    /// </summary>
	    private bool AwaitForRetry(int pauseBetweenRetries)
        {
            dataPosition = 0;
            // The task is visible only during the wait so the countdown can be seen. It is hidden
            // again after a full wait.
            this.taskActivityIsHidden = false;

            StartProgress(pauseBetweenRetries, true,  null, true);

            showProgressSpeed = false;

            for (int i = 0; i < pauseBetweenRetries; i++)
            {
	            dataPosition = i + 1;
                if (Terminated || (DateTime.Now >= this.stopTime))
                {
                    return false;
                }
                Thread.Sleep(1000);
            }

            StopProgress();
            this.taskActivityIsHidden = true;

            return true;
        }

	    /// <summary>
	    /// Disposes and clears the three lazily created mirror proxies. Their properties recreate
	    /// them on next use; the event and account managers are left alone.
	    /// </summary>
	    private void DisposeConnections()
	    {
		    if (this.mirrorDataService != null)
		    {
			    this.mirrorDataService.Dispose();
			    this.mirrorDataService = null;
		    }

		    if (this.insecureMirrorDataService != null)
		    {
			    this.insecureMirrorDataService.Dispose();
			    this.insecureMirrorDataService = null;
		    }

			if (this.mirrorAccountService != null)
			{
				this.mirrorAccountService.Dispose();
				this.mirrorAccountService = null;
			}
	    }

	    /// <summary>
	    /// Sets the stop time to the next occurrence of MirrorScheduleStop. It is recalculated only
	    /// when that setting changes. Example: at 23:00 with a stop of 06:00, today's 06:00 has
	    /// passed, so the stop becomes 06:00 tomorrow.
	    /// </summary>
	    private void RefreshStopTime()
        {
            TimeSpan stop = SSGlobals.Settings.MirrorScheduleStop;
            if (lastStopValue != null && lastStopValue.Value == stop)
            {
                return;
            }

            lastStopValue = stop;
            TimeSpan start = SSGlobals.Settings.MirrorScheduleStart;
            // Equal start and stop mean no window, so the run never stops for time.
            if (start == stop)
            {
                stopTime = DateTime.MaxValue;
                return;
            }

            var now = DateTime.Now;
            this.stopTime = now.Date + stop;
            if (this.stopTime < now)
            {
                this.stopTime = this.stopTime.AddDays(1);
            }
        }

        /// <summary>
        /// Callback used by copy and sync streams to get their bytes-per-second limit. It
        /// recalculates at most once a second and otherwise returns the stream's current limit.
        /// Returns 0 when no limits are configured. Termination also sets the stream to return zero
        /// on its next read.
        /// </summary>
        private int GetNewMaxBytesPerSecond(ThrottleStream stream)
        {
            if (Terminated)
            {
                stream.ReturnZeroOnNextRead = true;
            }

            if (this.throttleTimer.IsRunning && this.throttleTimer.ElapsedMilliseconds < 1000)
			{
				// throttle period not elapsed yet
				return stream.MaxBytesPerSecond;
			}

	        var now = DateTime.Now;
	        // Once per minute of the hour, the stop time and throttle settings are reloaded, so
	        // schedule changes take effect during a long run.
	        if (now.TimeOfDay.Minutes != throttleLastMinute)
	        {
		        RefreshStopTime();
		        LoadThrottleLimits();
		        throttleLastMinute = now.TimeOfDay.Minutes;
	        }

	        this.throttleTimer.Restart();
	        if (this.throttleSpeedLimits == null || this.throttleSpeedLimitSchedule == null)
                return 0;

            // Row chosen by day of week, with Sunday at index 0 after LoadThrottleLimits reorders
            // the rows.
            List<int> sched = this.throttleSpeedLimitSchedule[(int)now.DayOfWeek];

            // Maps the time of day to an equal slot of the row. With 24 entries at 13:30, 24 ×
            // 13.5 / 24 gives slot 13; with 48 entries, slot 27.
            int idx = (int) (sched.Count*now.TimeOfDay.Ticks/TimeSpan.TicksPerDay);

            return this.throttleSpeedLimits[sched[idx]];
        }

	    /// <summary>
	    /// Parses the speed-limit list and the day-by-day schedule from settings. When limits are
	    /// empty or exactly "0,0,0,0,0,0", both fields are set to null.
	    /// </summary>
	    private void LoadThrottleLimits()
	    {
		    if (!string.IsNullOrEmpty(SSGlobals.Settings.MirrorSpeedLimits) && !SSGlobals.Settings.MirrorSpeedLimits.Equals("0,0,0,0,0,0"))
		    {
			    throttleSpeedLimits = CSV.CSVtoList<int>(SSGlobals.Settings.MirrorSpeedLimits);
			    var scheduleRows    = CSV.CSVtoList<string>(SSGlobals.Settings.MirrorSpeedLimitSchedule);
			    this.throttleSpeedLimitSchedule = new List<int>[scheduleRows.Count];
			    for (int i = 0; i < scheduleRows.Count; i++)
			    {
				    var rowContents = CSV.CSVtoList<int>(scheduleRows[i]);
				    // Schedule rows are stored Monday first. Each row moves up one index and the
				    // last row (Sunday) goes to index 0 to match DayOfWeek numbering.
				    if (i == scheduleRows.Count - 1)
				    {
					    this.throttleSpeedLimitSchedule[0] = rowContents;
				    }
				    else
				    {
					    this.throttleSpeedLimitSchedule[i + 1] = rowContents;
				    }
			    }
		    }
		    else
		    {
			    throttleSpeedLimits        = null;
			    throttleSpeedLimitSchedule = null;
		    }
	    }
    }
}
