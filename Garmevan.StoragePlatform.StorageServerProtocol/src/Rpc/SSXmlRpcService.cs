/*
 * Serves storage-server operations over XML-RPC. Each method with an XmlRpcMethod attribute maps a
 * remote method name onto one of four kinds of work: reading or writing settings, queuing or
 * stopping tasks, controlling mirroring, or browsing backups. Managers come in lazily: the task
 * manager is the base SPTaskManager cast to ISSTaskManager, the other managers come from the
 * factory on first use, and the helpers are injected as Lazy. Shared state lives in SSGlobals:
 * Settings, which SetVariableValues persists, and DataKeyCache, which holds a derived data key
 * under the account GUID and the raw key under the hex SHA-1 of that GUID. Several methods check
 * these cache entries to answer "OK" or "QUEUED".
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using CookComputing.XmlRpc;

using NLog;

using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.DataContracts;
using Garmevan.StoragePlatform.Common.Structs;

using Garmevan.StoragePlatform.Indexing;

using Garmevan.StoragePlatform.StorageServerProtocol;
using Garmevan.StoragePlatform.StorageServerProtocol.Properties;
using Resources = Garmevan.StoragePlatform.StorageServerProtocol.Properties.Resources;

using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Platform;
using Renvinex.Utilities.Strings;
using Renvinex.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;

#pragma warning disable 0168

namespace Garmevan.StoragePlatform.StorageServerProtocol.Rpc
{
    /// <summary>
    /// Hands the status, server manager, task manager and password helper to SPXmlRpcService. The
    /// factory and the two Lazy helpers stay here for the members defined in this class.
    /// </summary>
    public class SSXmlRpcService : SPXmlRpcService
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of the event, mirror, account and activity managers; each one is requested only
        /// when its property is first read.
        /// </summary>
        private readonly ISSFactory _ssFactory;

        /// <summary>
        /// Holds the cast of the base SPTaskManager; it stays null until TaskManager is first read.
        /// </summary>
        private ISSTaskManager _taskManager;

        /// <summary>
        /// Each of these manager fields is null until its property first reads it from the factory,
        /// and then it is reused for the life of this service instance.
        /// </summary>
        private ISSEventManager _ssEventManager;
        private IMirrorManager _mirrorManager;
        private IAccountManager _accountManager;
        private IActivityManager _activityManager;

        /// <summary>
        /// Wrapped in Lazy so the helper is not built until OnlineServerHelper first reads Value,
        /// which only the mirror-server methods do.
        /// </summary>
        private Lazy<IOnlineServerHelper> _onlineServerHelper;

        /// <summary>
        /// Resolved on the first read of SettingsHelper; only SetVariableValues uses it, to persist
        /// settings.
        /// </summary>
        private Lazy<ISPSettingsHelper> _settingsHelper;

        /// <summary>
        /// Only the factory and two Lazy helpers are stored here; none of the managers is created
        /// during construction.
        /// </summary>
        public SSXmlRpcService(IServerStatus serverStatus, ISSFactory ssFactory, Lazy<ISPServerManager> spServerManager, Lazy<ISPTaskManager> spTaskManager, Lazy<IOnlineServerHelper> onlineServerHelper, Lazy<ISPPasswordHelper> passwordHelper, Lazy<ISPSettingsHelper> settingsHelper)
            : base(serverStatus, spServerManager, spTaskManager, passwordHelper)
        {
            _ssFactory = ssFactory;

            _onlineServerHelper = onlineServerHelper;

            _settingsHelper = settingsHelper;
        }

        /// <summary>
        /// The first read casts SPTaskManager to ISSTaskManager and caches it; if the base object
        /// does not implement that interface, the cast throws InvalidCastException.
        /// </summary>
        private ISSTaskManager TaskManager
        {
            get { return _taskManager ?? (_taskManager = (ISSTaskManager)SPTaskManager); }
        }

        private ISSEventManager SSEventManager
        {
            // Calls the factory only once per service instance; later reads return the cached
            // event manager.
            get { return _ssEventManager ?? (_ssEventManager = _ssFactory.CreateEventManager()); }
        }

        private IMirrorManager MirrorManager
        {
            // Creates the mirror manager on first use; only StartMirrorCatchup and
            // ReceiveMirrorCatchup reach it.
            get { return _mirrorManager ?? (_mirrorManager = _ssFactory.CreateMirrorManager()); }
        }

        private IAccountManager AccountManager
        {
            // Cached account manager; it resolves account folders for most of the backup and
            // snapshot methods.
            get { return _accountManager ?? (_accountManager = _ssFactory.CreateAccountManager()); }
        }

        private IActivityManager ActivityManager
        {
            // Cached activity manager; it backs the activity query and every stop-task call.
            get { return _activityManager ?? (_activityManager = _ssFactory.GetActivityManager()); }
        }

        private IOnlineServerHelper OnlineServerHelper
        {
            // Reading Value creates the helper on first access; later reads return that same
            // instance.
            get { return _onlineServerHelper.Value; }
        }

        /// <summary>
        /// Forces the Lazy settings helper on first access, so persisting settings is deferred
        /// until a write actually happens.
        /// </summary>
        private ISPSettingsHelper SettingsHelper
        {
            get { return _settingsHelper.Value; }
        }
        #region SPXmlRpcService implementation

        /// <summary>
        /// Builds the login rights from the caller's user name in the call context. For example,
        /// "Admin" or "ADMIN" sets admin to true because the comparison ignores case, while any
        /// other name sets it to false. The mirror flag is always true, slave is always false, and
        /// the views list is fixed.
        /// </summary>
        [XmlRpcMethod("service.MSLogin", Description = "Authenticates and gets various information for the access user")]
        public AccessRights SPLogin()
        {
            _logger.Info(Resources.User_x_requesting_login, Globals.CallContext.UserName);

            var accessRights = new AccessRights();

            // OrdinalIgnoreCase compares characters without culture rules, so only the exact
            // letters "admin" in any casing match.
            accessRights.admin = Globals.CallContext.UserName.Equals("admin", StringComparison.OrdinalIgnoreCase);
            accessRights.mirror = true;
            accessRights.slave = false;
            accessRights.Version = Globals.Version.ToString();

            accessRights.views = new string[] { "com.garmevan.console.storageview.StorageView", "com.garmevan.console.debugview.DebugView", "com.garmevan.console.progressview.ProgressView" };

            return accessRights;
        }

        /// <summary>
        /// Looks up activity using the request's user agent and the local address from the current
        /// call context.
        /// </summary>
        [XmlRpcMethod("service.GetUsersRealtime", Description = "Returns real-time status information for logged-in accounts")]
        public Activity[] GetAccountActivity(string appVersion)
        {
            // The call context is read once so that the user agent and local address come from the
            // same request.
            var callContext = Globals.CallContext;

            return ActivityManager.GetSSActivity(callContext.Request.UserAgent, callContext.LocalAddress);
        }

        /// <summary>
        /// Answers each requested name with one setting and returns them all in one struct keyed by
        /// the requested names. Most values are strings; Memory is an int. An unknown name is
        /// logged and answered with an empty string. MirrorName, MirrorList and MirrorPassword are
        /// left out of the result entirely when their setting is null or empty.
        /// </summary>
        [XmlRpcMethod("service.GetVariableValues", Description = "Get Global Variable Values")]
        public XmlRpcStruct GetVariableValues(string[] Variables)
        {
            _logger.Info(Resources.Retrieving_settings);

            var result = new XmlRpcStruct();

            // Reads the settings object once and uses that reference for every lookup in the loop.
            var ssSettings = SSGlobals.Settings;

            foreach (var item in Variables)
            {
                switch (item)
                {
                    case "ServerGuid":
                        result.Add(item, ssSettings.ServerGuid);
                        break;

                    case "MirrorName":
                        // When no mirror user is set, the key is skipped so the caller sees no
                        // MirrorName entry rather than an empty string.
                        if (String.IsNullOrEmpty(ssSettings.MirrorUser))
                            break;

                        result.Add(item, ssSettings.MirrorUser ?? String.Empty);
                        break;

                    case "MirrorList":
                        // An empty mirror account list likewise yields no MirrorList entry at all.
                        if (String.IsNullOrEmpty(ssSettings.MirrorAccounts))
                            break;

                        result.Add(item, ssSettings.MirrorAccounts);
                        break;

                    case "HsmEnabled":
                        result.Add(item, ssSettings.HsmEnabled.ToString());
                        break;

                    case "MasterAdminName":
                        result.Add(item, "admin"); //MasterAdminName no longer exists.
                        break;

                    case "HsmImportFolder":
                        result.Add(item, ssSettings.HsmImportFolder);
                        break;

                    case "HsmExportFolder":
                        result.Add(item, ssSettings.HsmExportFolder);
                        break;

                    case "HsmExportFormat":
                        result.Add(item, ssSettings.HsmExportFormat.ToString());
                        break;

                    case "FSMasterPassword":
                        result.Add(item, "admin"); //FSMasterPassword no longer exists.
                        break;

                    case "MirroringEnabled":
                        result.Add(item, ssSettings.MirroringEnabled.ToString());
                        break;

                    case "Platform":
                        result.Add(item, Globals.PlatformDescription);
                        break;

                    case "Bindings":
                        // PublicIp is joined into a comma-separated string first. If
                        // Comparison.IsAllIps decides that the string denotes all addresses, it is
                        // replaced by the CSV of the static SSSettings.IPList, so the caller gets
                        // concrete addresses.
                        var bindings = Conversion.ToCSV(ssSettings.PublicIp);
                        if (Comparison.IsAllIps(bindings))
                        {
                            bindings = Conversion.ToCSV(SSSettings.IPList);
                        }
                            
                        result.Add(item, bindings);
                        break;

                    case "MirrorIP":
                        result.Add(item, ssSettings.MirrorIPAndPort);
                        break;

                    case "Memory":
                        // Divides total physical bytes by 1,048,576 to give whole megabytes,
                        // dropping any remainder. For example, 8,589,934,592 bytes becomes 8192.
                        // The value is returned as an int, not a string.
                        result.Add(item, (int)(ComputerInfo.TotalPhysicalMemory / 1048576));
                        break;

                    case "IPList":
                        result.Add(item, Conversion.ToCSV(SSSettings.IPList));
                        break;

                    case "MirrorPassword":
                        // Like MirrorName, an empty stored password is omitted from the result
                        // rather than sent as an empty value.
                        if (String.IsNullOrEmpty(ssSettings.MirrorPassword))
                            break;

                        result.Add(item, ssSettings.MirrorPassword ?? String.Empty);
                        break;

                    case "MirrorSchedule":
                        result.Add(item, ssSettings.MirrorSchedule);
                        break;

                    case "MoveRetryLimit":
                        result.Add(item, ssSettings.MoveRetryLimit.ToString());
                        break;

                    case "cert":
                        result.Add(item, Globals.CertificateDetails);
						break;

                    case "Version":
						result.Add(item, Globals.Version.ToString());
						break;

                    case "Processor":
						result.Add(item, ComputerInfo.GetProcessorDescription());
						break;

                    case "MirrorSpeedLimits":
                        result.Add(item, ssSettings.MirrorSpeedLimits ?? String.Empty);
                        break;

                    case "MirrorSpeedLimitSchedule":
                        result.Add(item, ssSettings.MirrorSpeedLimitSchedule ?? String.Empty);
                        break;

                    case "MirrorScheduleStart":
                        result.Add(item, ssSettings.MirrorScheduleStart.ToString());
                        break;

                    case "MirrorScheduleStop":
                        result.Add(item, ssSettings.MirrorScheduleStop.ToString());
                        break;

                    case "MirrorScheduleInterval":
                        // The interval is formatted culture-invariantly, unlike the neighbouring
                        // ToString calls.
                        result.Add(item, ssSettings.MirrorScheduleInterval.ToInvariantString());
                        break;

                    case "MirrorAllowAdminAccount":
                        result.Add(item, ssSettings.MirrorAllowAdminAccount.ToString());
                        break;

                    case "MirrorAllowMirrorAccounts":
                        result.Add(item, ssSettings.MirrorAllowMirrorAccounts.ToString());
                        break;

                    default:
                        // Unknown or deprecated names are logged at debug level, then still
                        // answered below, so the caller gets a key for every name that isn't one
                        // of the three omitted mirror settings.
                        _logger.Debug(Resources.Request_for_unknown_or_deprecated_setting + item);

                        result.Add(item, String.Empty);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Applies each name/value pair to SSGlobals.Settings, then saves once after the loop.
        /// Every value is cast to string, so a non-string XML-RPC value throws
        /// InvalidCastException. If any conversion throws, the earlier assignments stay in memory,
        /// but the save after the loop is never reached.
        /// </summary>
        [XmlRpcMethod("service.SetVariableValues", Description = "Set Global Variable Values")]
        public string SetVariableValues(XmlRpcStruct nameValues)
        {
            #pragma warning disable 1634, 1691
            #pragma warning disable MessageText

            foreach (var nameValue in nameValues)
            {
                // Each incoming value is cast to string before the switch; the typed cases then
                // convert it with Conversion, ToInt, ToBool, TimeSpan.Parse or ToEnum.
                string setting = (string) nameValue.Value;
        
                switch (nameValue.Key)
                {
                    case "Bindings":
                        // Splits the comma-separated bindings back into the list form that
                        // PublicIp holds.
                        SSGlobals.Settings.PublicIp = setting.CSVtoList();
                        break;

                    case "MirrorIP":
                        SSGlobals.Settings.MirrorIP = setting;
                        break;

                    case "MirroringEnabled":
                        SSGlobals.Settings.MirroringEnabled = Conversion.ToBool(setting);
                        break;

                    case "MirrorName":
                        SSGlobals.Settings.MirrorUser = setting;
                        break;

                    case "MirrorPassword":
                        // Prefers a MirrorName sent in this same request over the stored user.
                        // This makes the outcome independent of whether the MirrorName pair is
                        // handled before or after this one in the loop.
                        string name = SSGlobals.Settings.MirrorUser;
                        if (nameValues.ContainsKey("MirrorName"))
                            name = (string) nameValues["MirrorName"];

                        // For the name "admin", the stored mirror password is cleared to an empty
                        // string and the supplied value is ignored.
                        if (name.SameText("admin"))
                        {
                            SSGlobals.Settings.MirrorPassword = String.Empty;
                            break;
                        }

                        SSGlobals.Settings.MirrorPassword = setting;
                        break;

                    case "MirrorList":
                        SSGlobals.Settings.MirrorAccounts = setting;
                        break;

                    case "MirrorSpeedLimits":
                        SSGlobals.Settings.MirrorSpeedLimits = setting;
                        break;

                    case "MirrorSpeedLimitSchedule":
                        SSGlobals.Settings.MirrorSpeedLimitSchedule = setting;
                        break;

                    case "MirrorSchedule":
                        SSGlobals.Settings.MirrorSchedule = setting;
                        break;

                    case "MirrorScheduleStart":
                        // TimeSpan.Parse turns text such as "02:30" into 2 hours 30 minutes; text
                        // it cannot parse throws FormatException.
                        SSGlobals.Settings.MirrorScheduleStart = TimeSpan.Parse(setting);
                        break;

                    case "MirrorScheduleStop":
                        SSGlobals.Settings.MirrorScheduleStop = TimeSpan.Parse(setting);
                        break;

                    case "MirrorScheduleInterval":
                        // ToInt is given 60 here, while MoveRetryLimit below passes 0 and the
                        // boolean settings pass false to ToBool.
                        SSGlobals.Settings.MirrorScheduleInterval = setting.ToInt(60);
                        break;

                    case "MirrorAllowAdminAccount":
                        SSGlobals.Settings.MirrorAllowAdminAccount = setting.ToBool(false);
                        break;

                    case "MirrorAllowMirrorAccounts":
                        SSGlobals.Settings.MirrorAllowMirrorAccounts = setting.ToBool(false);
                        break;

                    case "MoveRetryLimit":
                        SSGlobals.Settings.MoveRetryLimit = setting.ToInt(0);
                        break;

                    case "HsmEnabled":
                        SSGlobals.Settings.HsmEnabled = setting.ToBool(false);
                        break;

                    case "HsmImportFolder":
                        SSGlobals.Settings.HsmImportFolder = setting;
                        break;

                    case "HsmExportFolder":
                        SSGlobals.Settings.HsmExportFolder = setting;
                        break;

                    case "HsmExportFormat":
                        // Converts the text into the HsmFormat enum using the ToEnum extension.
                        SSGlobals.Settings.HsmExportFormat = setting.ToEnum<HsmFormat>();
                        break;

                    default:
                        // Unrecognised keys are only logged; the loop carries on and the method
                        // still reports "OK".
                        _logger.Info(Resources.Unknown_or_deprecated_setting + nameValue.Key);
                        break;
                }
            }

            #pragma warning restore 1634, 1691
            #pragma warning restore MessageText

            // Persists every change made in the loop with one call, passing true.
            SettingsHelper.SaveSettings(true);

            return "OK";      
        }

        #endregion

        #region Tasks

        /// <summary>
        /// Queues a manual mirror only when no mirror is running and mirroring is enabled in
        /// settings. In every other case nothing is queued, yet the caller still receives "OK".
        /// </summary>
        [XmlRpcMethod("service.StartMirror", Description = "Mirrors the StorageServer data")]
        public string StartMirror()
        {
            // The MirrorStartType parameter of "Manual" travels with the queued task, labelled
            // "Mirror".
            if (!SSGlobals.IsMirrorActive && SSGlobals.Settings.MirroringEnabled)
                TaskManager.QueueTask(StorageServerTasks.Mirror, "Mirror", new Dictionary<string, string>(2) { { "MirrorStartType", "Manual" } });

            return "OK";
        }

        /// <summary>
        /// Queues a rollup only when SSGlobals reports none active; otherwise it returns "OK"
        /// without queuing anything.
        /// </summary>
        [XmlRpcMethod("service.StartRollup", Description = "Start the Rollup controller task")]
        public string StartRollup()
        {
            if (!SSGlobals.IsRollupActive)
                TaskManager.QueueTask(StorageServerTasks.Rollup);

            return "OK";
        }

        /// <summary>
        /// Unlike mirror and rollup, cleanup is queued without checking for an active run.
        /// </summary>
        [XmlRpcMethod("service.StartCleanup", Description = "Start the CleanupSIS task")]
        public string StartCleanup()
        {
            TaskManager.QueueTask(StorageServerTasks.CleanupSIS);

            return "OK";
        }

        /// <summary>
        /// Queues the restore task under the name "Restore", with no extra parameters and no state
        /// check.
        /// </summary>
        [XmlRpcMethod("service.ReceiveMirror", Description = "Restores the StorageServer data")]
        public string ReceiveMirror()
        {
            TaskManager.QueueTask(StorageServerTasks.Restore, "Restore");

            return "OK";
        }

        [XmlRpcMethod("service.AbortMirror", Description = "Aborts the mirroring process (if active)")]
        public string AbortMirror()
        {
            // Passing null as the account stops mirror activity for all accounts, and
            // removeFromQueue also drops queued mirror tasks.
            ActivityManager.StopTasks(ActivityType.Mirror, null, removeFromQueue: true);

            return "OK";
        }

        [XmlRpcMethod("service.IsMirrorActive", Description = "Determines whether the server is currently mirroring data")]
        public bool IsMirrorActive()
        {
            return SSGlobals.IsMirrorActive;
        }

        [XmlRpcMethod("service.IsRollupActive", Description = "Determines whether the server is currently rollingup accounts")]
        public bool IsRollupActive()
        {
            return SSGlobals.IsRollupActive;
        }

        /// <summary>
        /// Hands the destination path and the current call context to the mirror manager.
        /// </summary>
        [XmlRpcMethod("service.StartMirrorCatchup", Description = "A mirror is performed with the data going to DestDir")]
        public string StartMirrorCatchup(string destPath)
        {
            MirrorManager.StartMirrorCatchup(destPath, Globals.CallContext);

            return "OK";
        }

        [XmlRpcMethod("service.ReceiveMirrorCatchup", Description = "Account's backups are updated with the data at SourceDir")]
        public string ReceiveMirrorCatchup(string sourcePath)
        {
            MirrorManager.ReceiveMirrorCatchup(sourcePath);

            return "OK";
        }

        /// <summary>
        /// Looks in the "Backups" folder under the account directory and copies each backup's Date,
        /// in the order GetBackups returns them. An account with no backups yields an empty array.
        /// </summary>
        [XmlRpcMethod("service.GetBackupDates", Description = "Retrieves all the backup dates for an account")]
        public DateTime[] GetBackupDates(string accountGuid)
        {
            string backupDir = Formatting.CombinePath(AccountManager.GetAccountDirectory(accountGuid), "Backups");
            var backups = BackupInfo.GetBackups(backupDir);
            var result = new DateTime[backups.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = backups[i].Date;
            }
            return result;
        }

        /// <summary>
        /// Checks that the target folder is accessible, then always queues a snapshot restore for
        /// the given backup date and folder. When a key is supplied, it must validate against the
        /// account's Settings.txt; otherwise an exception is thrown before anything is queued. The
        /// reply is "OK" if a data key is cached under the raw GUID, whether added now or earlier,
        /// and "QUEUED" otherwise.
        /// </summary>
        [XmlRpcMethod("service.SnapshotRestore", Description = "Export restore files to a specified location from where it can be transported to the client")]
        public string SnapshotRestore(string accountGuid, DateTime backupDate, string key, string path)
        {
            Storage.VerifyFolderAccessibility(path);

            if (!String.IsNullOrEmpty(key))
            {
                string settingsFile = Formatting.CombinePath(AccountManager.GetAccountDirectory(accountGuid), "Settings.txt");
                // A key cannot be checked without the account's Settings.txt, so a missing file
                // aborts the call with an exception.
                if (!File.Exists(settingsFile))
                {
                    throw new Exception(Resources.The_encryption_key_could_not_be_verified);
                }

                var settings = AccountSettings.GetOrCreate(settingsFile, accountGuid);
                // Derives the data key from the account's FixedKey, its GUID and the UTF-8 bytes
                // of the supplied key; the second out value is discarded.
                if (SPUtils.TryGetDataKey(settings.FixedKey, accountGuid, key.ToUtf8(), out byte[] dataKey, out _))
                {
                    // The hex SHA-1 of the GUID is the cache name that ContainsKey,
                    // InitIntegrityCheck and BackupSnapshotImport look for.
                    var cacheKey = Conversion.ToHex(Conversion.ToSHA1Hash(accountGuid));

                    // Two entries are stored: the derived data key under the raw GUID, and the
                    // UTF-8 bytes of the supplied key under the hashed name.
                    SSGlobals.DataKeyCache[accountGuid] = dataKey;
                    SSGlobals.DataKeyCache[cacheKey] = key.ToUtf8();
                }
                else
                {
                    throw new Exception(Resources.The_encryption_key_is_not_valid);
                }
            }

            // Queue restore task
            TaskManager.QueueTask(StorageServerTasks.BackupSnapshotRestore, accountGuid, new Dictionary<string, string> { { "BackupDate", backupDate.ToFileName() }, { "SnapshotDir", path } }, null, null);

            // Tests the raw-GUID entry, whereas ContainsKey and InitIntegrityCheck test the hashed
            // entry.
            return (SSGlobals.DataKeyCache.ContainsKey(accountGuid)) ? "OK" : "QUEUED";
        }

        /// <summary>
        /// Reports only whether the hashed-name entry exists; a data key cached under the raw GUID
        /// alone gives false.
        /// </summary>
        [XmlRpcMethod("service.ContainsKey", Description = "Check if a specific user key in currently in the server's key cache.")]
        public bool ContainsKey(string accountGuid)
        {
            var cacheKey = Conversion.ToHex(Conversion.ToSHA1Hash(accountGuid));
            return SSGlobals.DataKeyCache.ContainsKey(cacheKey);
        }

        /// <summary>
        /// The action string is passed unchanged to the account manager, which chooses the folder.
        /// </summary>
        [XmlRpcMethod("service.GetImportExportPath", Description = "Get the local path on the server where data can be imported and exported from.")]
        public string GetServerPath(string accountGuid, string action)
        {
            return AccountManager.GetImportExportFolder(accountGuid, action);
        }

        /// <summary>
        /// Imports snapshot data for an account from a folder and returns "NODATA", "OK" or
        /// "QUEUED". A key is checked only when none is already cached under the hashed name. The
        /// folder must hold at least one date-named subfolder with an index file, or the call
        /// returns "NODATA". When a usable key is cached, the import task is queued and the call
        /// returns "OK". Otherwise an account-enable event is queued and the call returns "QUEUED".
        /// </summary>
        [XmlRpcMethod("service.BackupSnapshotImport", Description = "Import files that were backed up by the client to a temp folder and manually transferred to the server")]
        public string BackupSnapshotImport(string accountGuid, string key, string path)
        {
            bool pathSetByServer = false;
            // With no path given, the server's "SnapshotImport" folder is used, and the flag stops
            // that folder being written into the account's LocalSettings.txt.
            if (Formatting.IsNullOrEmpty(path))
            {
                pathSetByServer = true;
                path = GetServerPath(accountGuid, "SnapshotImport");
            }

            var accountFolder = AccountManager.GetAccountDirectory(accountGuid);
            var settingsFilePath = Formatting.CombinePath(accountFolder, "Settings.txt");
            // The account's Settings.txt is required even when no key is supplied, because its
            // Generation and ids decide the later branches.
            if (!File.Exists(settingsFilePath))
            {
                throw new Exception(Resources.The_encryption_key_could_not_be_verified);
            }

            var settings = AccountSettings.GetOrCreate(settingsFilePath, accountGuid);

            var accountLogPrefix = "";
            // The prefix is built only when both values exist. For example, group "Sales" and
            // account "Bob" give "SALES", the group separator, then "BOB - ".
            if (settings.TryGetValue("AccountGroup", out string group) && settings.TryGetValue("AccountName", out string account))
            {
                accountLogPrefix = (group + Globals.GroupAccountSeparator + account + " - ").ToUpper();
            }

            var keyCacheName = Conversion.ToHex(Conversion.ToSHA1Hash(accountGuid));
            // An empty key, or one already cached under the hashed name, skips validation
            // entirely. An invalid non-empty key throws.
            if (!SSGlobals.DataKeyCache.ContainsKey(keyCacheName) && !String.IsNullOrEmpty(key))
            {
                if (SPUtils.TryGetDataKey(settings.FixedKey, accountGuid, key.ToUtf8(), out byte[] dataKey, out _))
                {
                    SSGlobals.DataKeyCache[accountGuid] = dataKey;
                    SSGlobals.DataKeyCache[keyCacheName] = Conversion.ToUtf8(key);
                }
                else
                {
                    throw new Exception(Resources.The_encryption_key_is_not_valid);
                }
            }

            Console.WriteLine("path " + path);
            // Matches top-level subfolders whose name converts to a date other than
            // DateTime.MinValue and which contain either "index.dat" (the literal is lowercased)
            // or any file ending in ".index".
            bool snapshotPresent = Storage.FileSystem.GetEntries(path, ReturnDirectories.Only, SearchOption.TopDirectoryOnly).Any((dir) => dir.Name.ToDateTime() != DateTime.MinValue && (File.Exists(Formatting.CombinePath(dir.FullPath, "Index.dat".ToLower())) || Directory.GetFiles(dir.FullPath, "*.index").Any()));
            Console.WriteLine("snapshotPresent = " + snapshotPresent);

            // Runs before the snapshot check's result is used, so a caller-supplied path is
            // remembered even when the call returns "NODATA".
            if (!pathSetByServer)
            {
                // Remember the snapshot import folder in the account's local settings
                var localSettingsFilePath = Formatting.CombinePath(accountFolder, "LocalSettings.txt");
                var localSettings = LocalSettings.GetOrCreate(localSettingsFilePath);
                localSettings.SnapshotDir = path;
                localSettings.SaveToFile(localSettingsFilePath);
            }

            // Check if snapshot files are present in the import folder
            if (snapshotPresent)
            {
                // Check if data key is available in cache
                if (SSGlobals.DataKeyCache.ContainsKey(keyCacheName)
                    || settings.Generation >= 3 && SSGlobals.DataKeyCache.ContainsKey(accountGuid))
                {
                    TaskManager.QueueTask(StorageServerTasks.BackupSnapshotImport, accountGuid, new Dictionary<string, string> { { "SnapshotDir", path } });
                    _logger.Info(accountLogPrefix + Resources.Backup_Snapshot_Import_task_has_been_queued_and_will_start_shortly);

                    return "OK";
                }
                else
                {
                    _logger.Info(accountLogPrefix + Resources.Backup_Snapshot_task_has_been_queued_and_will_be_done_once_the_Backup_Client_backs_up);

                    _logger.Info(accountLogPrefix + "The account has been enabled for backups");
                    // Both events enable backups; only the event for generations below 3 also sets
                    // Active to true.
                    if (settings.Generation < 3)
                    {
                        SSEventManager.QueueEvent(new AccountEnableEventArgs() { AccountGuid = accountGuid, AccountId = settings.AccountId, GroupId = settings.GroupId, Active = true, BackupEnabled = true });
                    }
                    else
                    {
                        SSEventManager.QueueEvent(new AccountEnableEventArgs() { AccountGuid = accountGuid, AccountId = settings.AccountId, GroupId = settings.GroupId, BackupEnabled = true });
                    }

                    return "QUEUED";
                }
            }
            else
            {
                return "NODATA";
            }
        }

        /// <summary>
        /// Always queues the integrity check. The three flags travel as "True"/"False" strings, and
        /// the caller's user name is recorded as the initiator. The reply is "OK" when the hashed
        /// key entry is cached, otherwise "QUEUED".
        /// </summary>
        [XmlRpcMethod("service.InitIntegrityCheck", Description = "Initiate an Integrity Check on a Backup Account")]
        public string InitIntegrityCheck(string accountGuid, bool checkBase, bool checkPatch, bool fix)
        {
            TaskManager.QueueTask(StorageServerTasks.IntegrityCheck, accountGuid, new Dictionary<string, string> { { "CheckCRCs", checkBase.ToString() }, { "CheckPatches", checkPatch.ToString() }, { "FixErrors", fix.ToString() }, { "InitiatedBy", "User: " + Globals.CallContext.UserName } });

            return (SSGlobals.DataKeyCache.ContainsKey(Conversion.ToHex(Conversion.ToSHA1Hash(accountGuid)))) ? "OK" : "QUEUED";
        }

        /// <summary>
        /// Builds the task arguments from Key and MountPoint, adds BackupDate only when it is
        /// non-empty, then merges the pairs parsed from extraArgs. Those pairs use the indexer, so
        /// a pair named Key, MountPoint or BackupDate replaces the value set from the parameters.
        /// </summary>
        [XmlRpcMethod("service.VirtualRestore", Description = "Attach the backup as a drive on the StorageServer")]
        public string VirtualRestore(string accountGuid, string key, string mountPoint, string backupDate, string extraArgs)
        {
            Dictionary<string, string> extraArguments = new Dictionary<string, string> { { "Key", key }, { "MountPoint", mountPoint } };

            if (!String.IsNullOrEmpty(backupDate))
            {
                extraArguments["BackupDate"] = backupDate;
            }

            if (!String.IsNullOrEmpty(extraArgs))
            {
                foreach (var nameValue in extraArgs.ToNameValueList())
                {
                    extraArguments[nameValue.Key] = nameValue.Value;
                }
            }

            TaskManager.QueueTask(StorageServerTasks.VirtualRestore, accountGuid, extraArguments);

            return "OK";
        }

        /// <summary>
        /// Converts the integer into ActivityType without range checks. An empty accountGuid
        /// cancels every task of that type. A value containing ':' but no '_' is read as a queued
        /// task reference: its second colon-separated segment, for example "abc.Mirror" from
        /// "q:abc.Mirror", is removed from the queue. In that case a message is returned and
        /// nothing is stopped.
        /// </summary>
        [XmlRpcMethod("service.StopTasks", Description = "Aborts an active task for a specific account")]
        public string StopTasks(int activityType, string accountGuid, bool removeFromQueue)
        {
            var type = (ActivityType)activityType;

            if (String.IsNullOrEmpty(accountGuid))
            {
                _logger.Info(Resources.Cancelling_all_active_tasks_of_type_x, type.GetDescription());
            }
            else
            {
                if (accountGuid.IndexOf(':') > -1 && accountGuid.IndexOf('_') == -1)
                {
                    // Split(':')[1] takes only the second segment, so any text after a further
                    // colon is dropped.
                    string taskFile = accountGuid.Split(':')[1];

                    _logger.Info(Resources.Removing_task_x_from_task_queue, taskFile);

                    // The reply here is a message text rather than "OK", chosen by whether the
                    // task file was removed.
                    return TaskManager.RemoveTaskFile(taskFile) ? Resources.Task_was_removed_from_task_queue : Resources.Could_not_remove_task_x_from_task_queue.FormatWith(taskFile);
                }
                else
                {
                    _logger.Info(Resources.Cancelling_x_for_account_y, type.GetDescription(), accountGuid);
                }
            }

            // Reached for both the all-accounts case and the single-account case.
            ActivityManager.StopTasks(type, accountGuid, removeFromQueue);

            return "OK";
        }

        [XmlRpcMethod("service.StopTask", Description = "Aborts an active task with a specific id")]
        public string StopTask(string id, bool removeFromQueue)
        {
            // Logs the id, then stops that one task through the activity manager; the reply is
            // always "OK".
            _logger.Info("Cancelling task with id {0}", id);

            ActivityManager.StopTask(id, removeFromQueue);

            return "OK";
        }

        /// <summary>
        /// Task files ending in ".ConvertData", ignoring case, are sent to the convert path. Every
        /// other file goes to the generic StartTasks in the base class. When no matching convert
        /// task exists, the exception text depends on whether the call context identifies the
        /// request as coming from an SP console, checked against the maxVersion given.
        /// </summary>
        [XmlRpcMethod("service.StartTasks", Description = "Starts a new or queued task for a specific account")]
        public string StartTasks(string taskFile, string taskParams)
        {
            if (taskFile != null && taskFile.EndsWith(".ConvertData", StringComparison.OrdinalIgnoreCase))
            {
                var started = StartConvertDataIfExists(taskFile, taskParams);

                if (!started)
                {
                    if (Globals.CallContext.IsRequestFromSPConsole(maxVersion: new Version(16, 12, 1, 0)))
                        throw new ApplicationException("Unable to convert data to ESE because this console version is outdated.\r\n\r\nPlease upgrade your console to the latest version to convert data to ESE.");

                    throw new ApplicationException("The convert data task needs to be queued on the Account Server.");
                }

                return "OK";
            }

            return StartTasks<StorageServerTasks>(taskFile, taskParams);
        }

        /// <summary>
        /// Strips the suffix to get the account GUID; for example "abc.ConvertData" or
        /// "abc.convertdata" both give "abc". The method then looks for an existing ConvertAccount
        /// task for that GUID and returns false if there is none. Otherwise it re-queues the task
        /// file with updateIfExists, reusing the existing task's parameters as a single line when
        /// none are supplied.
        /// </summary>
        private bool StartConvertDataIfExists(string taskFile, string taskParams)
        {
            var taskManager = TaskManager;
            // The length of the literal suffix is subtracted, which works for any casing because
            // EndsWith already confirmed a suffix of the same length.
            var accountGuid = taskFile.Substring(0, taskFile.Length - ".ConvertData".Length);

            var convertDataTask = taskManager.GetTasks<StorageServerTasks>()
                .FirstOrDefault(t => t.TaskType == StorageServerTasks.ConvertAccount && t.HasAccountGuid(accountGuid));

            if (convertDataTask == null)
                return false;

            if (String.IsNullOrEmpty(taskParams))
                taskParams = convertDataTask.Parameters.ToNameValueLines().ToSingleLine();

            taskManager.QueueTask(taskFile, taskParams, updateIfExists: true);

            return true;
        }

        #endregion

        #region Other methods

        /// <summary>
        /// An empty or missing host removes the mirror server without persisting that change.
        /// Otherwise it sets the mirror server using the defaults port 8443, user "admin", an empty
        /// password, and GetValueOrDefault's own default for key. The port value must be a boxed
        /// int or the cast throws; the later ushort cast keeps only the low 16 bits in an unchecked
        /// context, so 70000 becomes 4464.
        /// </summary>
        [XmlRpcMethod("service.SetMirrorServer", Description = "Set the Mirror Server credentials on the StorageServer")]
        public string AddStorageServer(XmlRpcStruct serverSettings)
        {
            string host = (string)serverSettings.GetValueOrDefault("host", "");
            if (String.IsNullOrEmpty(host))
            {
                OnlineServerHelper.RemoveMirrorServer(persist: false);
            }
            else
            {
                int port = (int)serverSettings.GetValueOrDefault("port", 8443);
                string key = (string)serverSettings.GetValueOrDefault("key");
                string user = (string)serverSettings.GetValueOrDefault("user", "admin");
                string pass = (string)serverSettings.GetValueOrDefault("pass", "");

                OnlineServerHelper.SetMirrorServer(host, (ushort)port, key, user, pass);
            }

            return "OK";
        }

        [XmlRpcMethod("service.OverrideMirrorIp", Description = "Overrides the MirrorServer Ip and Port")]
        public string OverrideMirrorIp(string newIp, int newPort)
        {
            // The port is narrowed to ushort as in AddStorageServer before being handed to the
            // helper.
            OnlineServerHelper.OverrideMirrorIp(newIp, (ushort)newPort);

            return "OK";
        }

        #endregion

        #region /backupclient/

        /// <summary>
        /// Uses the caller's user name from the call context as the account identifier. Only
        /// backups in the default backup set are listed, in the order GetBackups returns them.
        /// </summary>
        [XmlRpcMethod("backupclient.getDates", Description = "Retrieves all the backup dates for the default set for an account")]
        public DateTime[] GetBackupDates()
        {
            string backupDir = Formatting.CombinePath(AccountManager.GetAccountDirectory(Globals.CallContext.UserName), "Backups");
            var backups = BackupInfo.GetBackups(backupDir, BackupInfo.DefaultBackupSetGuid);
            var result = new DateTime[backups.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = backups[i].Date;
            }
            return result;
        }

        /// <summary>
        /// Derives the data key from the caller's user name and UTF-8 password; if that fails, an
        /// exception reports an unknown user or wrong password. The backup must match the given
        /// date exactly through FindBackup, or an ArgumentException names backupDate. Folder paths
        /// are then read from the decrypted client index, keeping only default-set entries.
        /// </summary>
        [XmlRpcMethod("backupclient.getDirs", Description = "Retrieves all the directories for a specific backup")]
        public string[] GetBackupFolders(DateTime backupDate)
        {
            if (SSUtils.TryGetDataKey(Globals.CallContext.UserName, Globals.CallContext.Password.ToUtf8(), out byte[] dataKey))
            {
                string backupDir = Formatting.CombinePath(AccountManager.GetAccountDirectory(Globals.CallContext.UserName), "Backups");
                var backup = BackupInfo.FindBackup(backupDir, backupDate);
                if (backup == null)
                {
                    throw new ArgumentException(String.Format(Resources.Invalid_backup_date_x, backupDate), nameof(backupDate));
                }

                return Index.GetFoldersFromClientIndex(Formatting.CombinePath(backupDir, backup.FileName), dataKey).Where(metaEntry => metaEntry.Entry.InDefaultBackupSet).Select(metaEntry => metaEntry.PathData).ToArray();
            }

            throw new Exception(Resources.Unknown_username_or_incorrect_password);
        }

        /// <summary>
        /// The folder arrives as UTF-8 bytes and is decoded before the same credential and
        /// backup-date checks as GetBackupFolders. Only file entries in the default set are
        /// returned, each with its name, last-modified date and size as text. The hash is the hex
        /// of the thumbprint's first CalcHashSize bytes for its hash type.
        /// </summary>
        [XmlRpcMethod("backupclient.getFilesDetail", Description = "Retrieves all files and file details in a directory")]
        public FilePropertiesWebAccess[] GetBackupFilesDetail(DateTime backupDate, byte[] folder)
        {
            string folderPath = folder.FromUtf8();
            if (SSUtils.TryGetDataKey(Globals.CallContext.UserName, Globals.CallContext.Password.ToUtf8(), out byte[] dataKey))
            {
                string backupDir = Formatting.CombinePath(AccountManager.GetAccountDirectory(Globals.CallContext.UserName), "Backups");
                var backup = BackupInfo.FindBackup(backupDir, backupDate);
                if (backup == null)
                {
                    throw new ArgumentException(String.Format(Resources.Invalid_backup_date_x, backupDate), nameof(backupDate));
                }

                return Index
                    .GetFilesFromClientIndex(Formatting.CombinePath(backupDir, backup.FileName), dataKey, folderPath)
                    .Where(metaEntry => metaEntry.Entry is LogicalFileEntry && metaEntry.Entry.InDefaultBackupSet)
                    .Select(metaEntry => new FilePropertiesWebAccess
                {
                    date = metaEntry.Entry.LastModified,
                    name = Formatting.GetFileNameAnyPlatform(metaEntry.PathData),
                    size = ((LogicalFileEntry)metaEntry.Entry).Size.ToString(),
                    hash = Conversion.ToHex(((LogicalFileEntry)metaEntry.Entry).Thumbprint.Value, 0, Thumbprint.CalcHashSize(((LogicalFileEntry)metaEntry.Entry).Thumbprint.HashType))
                }).ToArray();
            }

            throw new Exception(Resources.Unknown_username_or_incorrect_password);
        }

        /// <summary>
        /// Same checks as GetBackupFilesDetail, but null entries are dropped and every non-null
        /// default-set entry is returned. Entries that are not files report size 0.
        /// </summary>
        [XmlRpcMethod("backupclient.getFiles", Description = "Retrieves all the files for a specific backup path")]
        public FileProperties[] GetBackupFiles(DateTime backupDate, string path)
        {
            if (SSUtils.TryGetDataKey(Globals.CallContext.UserName, Globals.CallContext.Password.ToUtf8(), out byte[] dataKey))
            {
                string backupDir = Formatting.CombinePath(AccountManager.GetAccountDirectory(Globals.CallContext.UserName), "Backups");
                var backup = BackupInfo.FindBackup(backupDir, backupDate);
                if (backup == null)
                {
                    throw new ArgumentException(String.Format(Resources.Invalid_backup_date_x, backupDate), nameof(backupDate));
                }

                return Index.GetFilesFromClientIndex(Formatting.CombinePath(backupDir, backup.FileName), dataKey, path).Where(metaEntry => metaEntry.Entry != null && metaEntry.Entry.InDefaultBackupSet).Select(metaEntry =>
                    {
                        long size = 0;
                        if (metaEntry.Entry is LogicalFileEntry logicalFile)
                        {
                            size = ((LogicalFileEntry)metaEntry.Entry).Size;
                        }
                        return new FileProperties(Formatting.GetFileNameAnyPlatform(metaEntry.PathData), metaEntry.Entry.LastModified, size);
                    }).ToArray();
            }

            throw new Exception(Resources.Unknown_username_or_incorrect_password);
        }
        #endregion
    }
}
