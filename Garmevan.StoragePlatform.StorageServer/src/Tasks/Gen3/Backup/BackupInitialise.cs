/*
 * Handles one backup request for an account and backup date. It takes the layout from the request
 * body, or from the layout file that an earlier request saved in the temp receive folder. It
 * checks the layout's account, key table and date, adds the data key and saves the layout back
 * into that folder. If the layout has no mount entries or the state is "Initialise", it marks the
 * transfer as pending and may keep a writable data index on the caller's session. Otherwise it
 * requires an index file for every mount point, marks finalise as pending, queues a finalise task
 * and shortens the session's lifetime. The first "Finalise" request for an account with backups
 * disabled also enables backups and queues an event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
    /// <summary>
    /// The backup date given to the constructor names both the temp receive folder and
    /// secondaryTaskKey, so requests for the same date share them.
    /// </summary>
    public class BackupInitialise : Base
    {
        /// <summary>
        /// The constructor overwrites this with a description that includes the backup date, so the
        /// resource value only stands until construction runs.
        /// </summary>
        private readonly string taskDescription = Properties.Resources.Backup_;
        public override string GetTaskDescription()
        {
            return taskDescription;
        }

        internal DateTime BackupDate
        {
            get { return backupDate; }
        }

        public Guid BackupFinaliseTaskId { get; private set; }

        private Dictionary<string, string> queryParams;
        private readonly Stream layoutStream;
        private DateTime backupDate;

        private string recvDir;

        /// <summary>
        /// layoutStream may be empty for finalise requests. queryParams is only read for its
        /// "State" entry. The account GUID is kept in its string form.
        /// </summary>
        public BackupInitialise(Guid accountGuid, DateTime backupDate, Dictionary<string, string> queryParams, Stream layoutStream)
        {
            this.accountGuid = accountGuid.ToString();
            this.backupDate = backupDate;
            this.queryParams = queryParams;
            this.layoutStream = layoutStream;
            this.taskDescription= "Initialising backup " + Conversion.ToFileName(backupDate);
            Initialise();
        }

        /// <summary>
        /// Builds recvDir as AccountDir/Temp/Backups/&lt;backup date as file name&gt;. The layout
        /// and every per-mount index file are looked up in this folder.
        /// </summary>
        private void Initialise()
        {
            SkipDoneMessage = true;
            LogContext["color"] = Globals.BaseSettings.BackupColor;

            activityType = ActivityType.Backup;
            // Registers BackupPurge as an activity that may not run alongside this backup.
            ProhibitedConcurrentTasks.Add(ActivityType.BackupPurge);

            Initialise(accountGuid);

            recvDir = Formatting.CombinePaths(AccountDir, "Temp", "Backups", Conversion.ToFileName(backupDate));
            BackupDir = Formatting.CombinePath(AccountDir, "Backups");

            secondaryTaskKey = Conversion.ToFileName(backupDate);
        }

        public override void Execute()
        {
            // Captured once; it supplies the password for the layout key, the session, the remote
            // address and the user-agent details logged below.
            var callContext = Globals.CallContext;
            try
            {
                LogTrace("Creating new temp backup folder {0}", recvDir);
                Directory.CreateDirectory(recvDir);

                var backupDateName = Conversion.ToFileName(backupDate);

                var layoutFilePath = Formatting.CombinePath(recvDir, $"{backupDateName}.layout");

                // A missing "State" defaults to "Auto", which matches neither special value. The
                // layout is then parsed from the stream, and the branch below depends only on
                // whether the mount table is empty.
                var state = queryParams.GetValueOrDefault("State", "Auto");

                BackupLayout layout;

                //This is a new layout, so parse it from the stream.
                //Finalize html requests may include a layout to 
                //prepare the system before the first data file is sent,
                //so stream length may be 0 but the state may be set to Finalize
                if (layoutStream.Length > 0 || state != "Finalise")
                {
                    LogDebug("Receiving backup layout file for backup {0}", backupDateName);
                    // The body is copied into memory and rewound so BackupLayout reads from
                    // position 0. The layout is opened with the SHA-256 hash of the UTF-8 password
                    // and dataKey.
                    using (var ms = new MemoryStream())
                    {
                        layoutStream.CopyTo(ms);
                        ms.Position = 0;
                        layout = new BackupLayout(ms, Conversion.ToUtf8(callContext.Password).ToSHA256Hash(), dataKey);
                    }
                }
                //Layout file already exists (copied to cache folder on target)
                else
                {
                    // Reached only when the state is "Finalise" and the body is empty, so the
                    // layout must already have been saved at layoutFilePath by an earlier request.
                    LogTrace("Loading layout file {0}", layoutFilePath);
                    layout = new BackupLayout(layoutFilePath, Conversion.ToUtf8(callContext.Password).ToSHA256Hash(), dataKey);
                }

                // The comparison is between Guid values, so differences in how the account string
                // is formatted do not matter.
                if (layout.AccountGuid != new Guid(accountGuid))
                {
                    throw new HttpException(Formatting.FormatWith("Account GUID in the layout file {0} does not match target account {1}", layout.AccountGuid.ToString(),
                        accountGuid));
                }

                // A null key means the key table could not be opened with the password hash, and
                // the request fails before anything is written.
                var dataKeyDecrypted = layout.KeyTable.Key;
                if (dataKeyDecrypted == null)
                {
                    throw new InvalidDataException("The key table could not be unlocked");
                }

                // Exact DateTime equality: a layout for any other moment is rejected.
                if (layout.BackupDate != backupDate)
                {
                    throw new HttpException(Formatting.FormatWith("The backup date in the layout file {0} does not match target backup date {1}", layout.BackupDate, backupDate));
                }
                LogTrace("Layout file {0} OK", layoutFilePath);

                LogDebug("Adding data key to layout file");
                // The data key is added before saving, so the file written below includes it.
                layout.KeyTable.AddEncryptedKey(dataKey);

                //For small files, this is faster than a memory stream which has to construct the entire file before writing anything,
                //and has to quadruple the memory allocation because it is a byte[]
                var tempLayoutFile = layoutFilePath + Guid.NewGuid() + ".temp";
                // Writes to a unique temp name and renames the still-open file over
                // layoutFilePath, replacing any earlier copy. An IOException gets one retry after
                // 200 ms; a second failure reaches the outer catch.
                try
                {
                    using (var stream = Renvinex.Utilities.Storage.CreateFile(tempLayoutFile))
                    {
                        layout.SaveToStream(stream);
                        Renvinex.Utilities.Storage.FileSystem.RenameOpenFile(stream.GetHandleSafely(), tempLayoutFile, layoutFilePath, true);
                    }
                }
                catch (IOException)
                {
                    LogDebug("Could not save layout file, trying again");
                    Thread.Sleep(200);
                    using (var stream = Renvinex.Utilities.Storage.CreateFile(tempLayoutFile))
                    {
                        layout.SaveToStream(stream);
                        Renvinex.Utilities.Storage.FileSystem.RenameOpenFile(stream.GetHandleSafely(), tempLayoutFile, layoutFilePath, true);
                    }
                }

                // backupInfo is bound to the per-date folder; only its two pending flags are set
                // below.
                var backupInfo = new BackupInfo(recvDir);

                // Example: a first request whose layout has no mounts takes the start path. A
                // later "Auto" request carrying mount entries takes the completion path.
                if (layout.MountTable.Count == 0
                    ||
                    state == "Initialise")
                {
                    LogInfo("<-----> Starting backup {0} from {1}", backupDateName, callContext.RemoteAddress);
                    LogInfo("Info String: Version={0} ProductType={1} Brand={2} OS={3}", callContext.Request.UserAgentInfo.Version, callContext.Request.UserAgentInfo.ClientType, callContext.Request.UserAgentInfo.BrandId, callContext.Request.UserAgentInfo.OS);
                    LogInfo("Account GUID: {0}", accountGuid);

                    LogInfo(layout.BackupLayoutDetail.GetBackupType().IsStagedBackup() ? "Starting Staged backup" : "Starting Streaming backup");

                    backupInfo.IsTransferPending = true;
                    backupInfo.IsFinalizePending = false;

                    DataIndex dataIndex;
                    // An InvalidOperationException from GetValidDataIndex is rethrown as
                    // AccountLockedException, keeping its message and inner exception.
                    try
                    {
                        dataIndex = GetValidDataIndex("BackupInitialise");
                    }
                    catch (InvalidOperationException ex)
                    {
                        throw new AccountLockedException(ex.Message, ex);
                    }

                    //Not ReadOnly data index means that no backup is actually in progress
                    if (!dataIndex.ReadOnly)
                    {
                        LogDebug("Adding reference to DataIndex on session {0}", callContext.Session.SessionName);
                        // Only a writable index is stored in the session's Context for later
                        // requests. A read-only one is disposed here instead.
                        callContext.Session.Context = dataIndex;
                        dataIndex.ClearPendingReferences();
                    }
                    else
                    {
                        LogDebug("Not caching read-only DataIndex on session {0}", callContext.Session.SessionName);
                        dataIndex.Dispose();
                    }
                }
                else
                {
                    // Each mount entry needs "<IndexId>.index.ToAdd" in recvDir. The first missing
                    // file fails the request with 403 and RequestedFileNotPresent, before the
                    // flags change or a finalise task is queued.
                    foreach (var mountTableEntry in layout.MountTable)
                    {
                        var filePath = Formatting.CombinePath(recvDir,
                        $"{mountTableEntry.IndexId.ToString()}.index.ToAdd");
                        if (!File.Exists(filePath))
                        {
                            LogDebug("Index file not found: {0}", filePath);
                            throw new HttpException(403, Formatting.FormatWith(
                                "There is no index file for backup {0}, mount point {1}", backupDateName,
                                mountTableEntry.IndexId), (int)ErrorCode.RequestedFileNotPresent);
                        }
                    }

                    backupInfo.IsTransferPending = false;
                    backupInfo.IsFinalizePending = true;

                    LogInfo("Data transfer completed for backup {0}", backupDateName);

                    // The finalise task receives the backup date in the same file-name form used
                    // for the folder name, and its id is exposed through BackupFinaliseTaskId.
                    BackupFinaliseTaskId = ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.BackupFinalise, accountGuid, new Dictionary<string, string> { { "BackupDate", backupDateName } });

                    // The session expires 10 minutes from now. If the session file exists, its
                    // last write time is set to that expiry.
                    callContext.Session.SessionTtl = TimeSpan.FromMinutes(10);
                    callContext.Session.Expire = DateTime.UtcNow + callContext.Session.SessionTtl;
                    var sessionFile = new FileInfo(Formatting.CombinePath(Globals.BaseSettings.SessionsPath, callContext.Session.SessionName));
                    if (sessionFile.Exists)
                    {
                        sessionFile.LastWriteTimeUtc = callContext.Session.Expire;
                    }
                }

                //Test for first finalise request to complete backup creation and set enabled flag if true
                if (accountSettings != null && !accountSettings.BackupEnabled && state == "Finalise")
                {
                    // Runs only on "Finalise" requests while BackupEnabled is false, so once true
                    // is saved, later finalise requests skip it. The settings are saved before the
                    // event is queued.
                    accountSettings.BackupEnabled = true;

                    accountSettings.SaveToFile(accountSettings.FileName);

                    LogInfo("Account has been enabled for backups");

                    var eventQueue = ssFactory.CreateEventManager();

                    var args = new AccountEnableEventArgs { AccountGuid = AccountGuid, AccountId = accountSettings?.AccountId, GroupId = accountSettings?.GroupId, BackupEnabled = true };
                    eventQueue.QueueEvent(args);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged as a warning and rethrown unchanged.
                LogWarn(ex, ex.Message);
                throw;
            }
        }
    }
}
