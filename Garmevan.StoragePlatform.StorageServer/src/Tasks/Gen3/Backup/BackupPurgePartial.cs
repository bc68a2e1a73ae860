/*
 * Deletes partly received backup folders under the account's Temp/Backups folder, then tidies the
 * data index. Execute stops early and marks the task done in three cases: the folder is missing
 * (backup sessions are still deleted), "AbortIfPreprocessing" is set and the newest folder holds a
 * transfer-dedupe layout, or nothing is left after filtering by the optional "BackupDate".
 * Otherwise it runs the base Execute and deletes each folder and any empty directories. It then
 * either queues an integrity check, if the index loaded dirty, or deletes orphan files and saves
 * the index. Last, it queues a PartialBackupArgs event, deletes backup sessions and queues a
 * footprint calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
    public sealed class BackupPurgePartial : BackgroundTaskGen3
    {
        string recvDir;

        /// <summary>
        /// A null customParams becomes an empty case-insensitive dictionary. Initialise(guid) runs
        /// before InitialisePurgeTask, which reads accountGuid and AccountDir.
        /// </summary>
        internal BackupPurgePartial(string guid, Dictionary<string, string> customParams)
        {
            taskParams = customParams ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Initialise(guid);
            InitialisePurgeTask();
        }

        /// <summary>
        /// Rebuilds the task from a task file through the base constructor; only the purge-specific
        /// setup runs here.
        /// </summary>
        internal BackupPurgePartial(FileStream taskFile)
            : base(taskFile)
        {
            InitialisePurgeTask();
        }

        private void InitialisePurgeTask()
        {
            SkipDoneMessage = true;
            activityType = ActivityType.PartialBackupPurge;
            LogContext["color"] = Globals.BaseSettings.BackupColor;
            // Running CheckIntegrity tasks for this account are stopped, and CheckIntegrity is
            // also listed below among the activities that may not run concurrently.
            activityManager.StopTasks(ActivityType.CheckIntegrity, accountGuid, false);

            ProhibitedConcurrentTasks.Add(ActivityType.Backup);
            //Dataset merge might cause problems but the backup note for the dataset would be deleted, so no real risk of messing up the same backup
            ProhibitedConcurrentTasks.Add(ActivityType.DatasetMerge);
            ProhibitedConcurrentTasks.Add(ActivityType.ReorgIndex);
            ProhibitedConcurrentTasks.Add(ActivityType.BackupMerge);
            ProhibitedConcurrentTasks.Add(ActivityType.EnsureFiles);
            ProhibitedConcurrentTasks.Add(ActivityType.BackupDelete);
            ProhibitedConcurrentTasks.Add(ActivityType.CheckIntegrity);

            // Unlike the backup request's per-date folder, this is the parent of every per-date
            // receive folder.
            recvDir = Formatting.CombinePaths(AccountDir, "Temp", "Backups");
        }

        protected override bool ShouldVerifyDiskCapacity()
        {
            return false;
        }

        public override void Execute()
        {
            // Defaults to false, so the pre-processing check runs only when the caller asks for
            // it.
            var abortIfPreprocessing = taskParams.GetValueOrDefault("AbortIfPreprocessing", false);

            var initiatedBy = taskParams.GetValueOrDefault("InitiatedBy");
            if (!initiatedBy.IsNullOrEmpty())
            {
                LogInfo("Partial backup purge initiated from " + initiatedBy);
            }

            // Even with no folder to purge, backup sessions are still deleted, subject to the
            // InitiatedBy check.
            if (!Directory.Exists(recvDir))
            {
                DeleteBackupSession();

                LogInfo("No partial backup to purge");

                isTaskDone = true;
                return;
            }

            var existingPartialBackups = Directory.GetDirectories(recvDir);

            if (abortIfPreprocessing && IsLastBackupPreProcessing(existingPartialBackups))
            {
                LogInfo("No purge will be performed while a backup with pre-processing may still be in progress");

                isTaskDone = true;
                return;
            }

            string backupDate;
            // When "BackupDate" is given, only folders dated at or before it stay in the purge
            // list. Folders whose names do not parse as dates stay in the list as well.
            if (taskParams.TryGetValue("BackupDate", out backupDate))
            {
                existingPartialBackups = GetBackupsToPurge(existingPartialBackups, backupDate.ToDateTime());
            }

            //there's nothing to purge. It happens on backup retry when there are pulse providers. First requset files are deleted...
            if (existingPartialBackups.Length == 0)
            {
                LogInfo("No partial backup to purge");

                isTaskDone = true;
                return;
            }

            // The base Execute runs only after every early-exit check has passed.
            base.Execute();

            // A folder that fails to delete is logged as a warning, and the loop moves on to the
            // next one.
            foreach (var dir in existingPartialBackups)
            {
                try
                {
                    LogInfo("Deleting partial backup folder {0}", Path.GetFileName(dir));
                    Renvinex.Utilities.Storage.FileSystem.DeleteDirectoryContents(dir);
                    Renvinex.Utilities.Storage.FileSystem.DeleteDirectory(dir);
                }
                catch (Exception ex)
                {
                    LogException(LogLevel.Warn, string.Format(Properties.Resources.Exception_while_loading_received_files_e, ex.Message), ex);
                }
            }

            LogDebug("Deleting {0}", recvDir);

            Renvinex.Utilities.Storage.FileSystem.DeleteEmptyDirectories(recvDir, false);

            // Stays 0 when the index loaded dirty, because orphan deletion is then skipped.
            var filesSent = 0;

            using (var dataIndex = GetValidDataIndex("BackupPurgePartial"))
            {
                //DataIndex was out dated when we loaded it and we have fixed it. Queue up running Quick Integrity Check with Fixes Enabled
                if (dataIndex.WasLoadedDirty)
                {
                    LogWarn("Data index is out of date; queuing Quick Integrity Check with Fixes Enabled");
                    QueueIntegrityCheck(false, false, true, null, LogLevel.Error, "BackupPurgePartial: Data index is out of date");
                }
                else
                {
                    dataIndex.ClearPendingReferences();

                    filesSent = DeleteOrphanFiles(dataIndex);

                    dataIndex.SaveToFileIfDirty(this);
                }
            }

            // SkipDoneMessage is cleared only on this full path, so the early exits above stay
            // silent.
            SkipDoneMessage = false;
            isTaskDone = true;

            var eventQueue = ssFactory.CreateEventManager();

            // Duration is null when TaskStartTime was never set. FilesSent carries the
            // orphan-deletion count.
            var args = new PartialBackupArgs { AccountGuid = AccountGuid, AccountId = accountSettings?.AccountId, GroupId = accountSettings?.GroupId, Purged = true, Duration = TaskStartTime != null ? DateTime.UtcNow - TaskStartTime.GetValueOrDefault() : null, FilesSent = filesSent, InitiatedBy = initiatedBy };
            eventQueue.QueueEvent(args);

            DeleteBackupSession();
            QueueCalculateOnDiskFootprint();
        }

        /// <summary>
        /// Skipped when InitiatedBy matches the backup finalisation resource text. Otherwise every
        /// session of type Backup for this account is deleted by name.
        /// </summary>
        private void DeleteBackupSession()
        {
            var initiatedBy = taskParams.GetValueOrDefault("InitiatedBy", string.Empty);

            //Don't do this when we're deleting partial backup due to a successful backup,
            //otherwise differences at onsite may not be detected at next session

            if (!initiatedBy.SameText(Properties.Resources.Backup_Finalisation))
            {
                var sessionManager = ssFactory.CreateSessionManager();

                //Get the backup sessions
                var sessions = sessionManager.GetSessions(accountGuid).Where(s => s.SessionType == HttpSessionType.Backup);

                //delete them all
                foreach (var backupSession in sessions)
                {
                    LogWarn("Deleting backup session " + backupSession.SessionName);
                    //delete using the session name. we have not logged in; not having a session name will prevent us from deleting some sessions (we have 2 sessions backup and Read backup)
                    sessionManager.DeleteSession(backupSession.SessionName);
                }
            }
        }

        /// <summary>
        /// Keeps folders whose names parse to a date at or before purgeDate. A name that fails to
        /// parse is also kept, so undated folders are always purged.
        /// </summary>
        private string[] GetBackupsToPurge(string[] backups, DateTime purgeDate)
        {
            return backups.Where(dir =>
                {
                    try
                    {
                        //Ignore backups newer than the last cleanup
                        return Path.GetFileName(dir).ToDateTime() <= purgeDate;
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                }).ToArray();
        }

        /// <summary>
        /// The array is reversed and later entries win ties because of &gt;=, so among equal dates
        /// the folder that came first in the original order is chosen. Folders whose names do not
        /// parse are skipped.
        /// </summary>
        private bool IsLastBackupPreProcessing(string[] backups)
        {
            var latestBackupDate = DateTime.MinValue;
            var latestBackup = string.Empty;

            backups = backups.Reverse().ToArray();
            foreach (var dir in backups)
            {
                try
                {
                    var backupDate = Path.GetFileName(dir).ToDateTime();
                    if (backupDate >= latestBackupDate)
                    {
                        latestBackupDate = backupDate;
                        latestBackup = dir;
                    }
                }
                catch { } //Ignore date errors
            }

            // False when no folder name parsed as a date.
            return (latestBackup != string.Empty && IsTransferDedupeBackup(latestBackup));
        }

        /// <summary>
        /// True only when a layout file exists, its detail version is above 1 and it has the
        /// TransferBackupDedupe feature. Any exception is logged at debug level and gives false.
        /// </summary>
        private bool IsTransferDedupeBackup(string backupPath)
        {
            try
            {
                var backupInfo = new BackupInfo(backupPath);

                if (!backupInfo.LayoutExists)
                {
                    return false;
                }

                // Opened from the path alone, without the password hash or data key used by the
                // backup request.
                var backup = new BackupLayout(backupInfo.LayoutPath);
                if (backup.BackupLayoutDetail.Version > 1 && backup.BackupLayoutDetail.HasFeature(DatasetFeature.TransferBackupDedupe))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Unable to determine backup type");
            }

            return false;
        }
    }
}
