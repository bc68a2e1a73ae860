/*
 * Deletes an account's partial backups and the pending references they left in the data index,
 * optionally removes orphaned files, and reports the purge as an event. Execute lists the
 * subfolders of recvDir and narrows them by date; if none remain, it ends quietly. Otherwise it
 * starts the task, deletes each folder, then opens the data index to clear pending references and
 * save. Both constructors call InitialisePurgeTask last, and recvDir is built from AccountDir
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Backup
{
    /// <summary>
    /// Purges the partial backups of a Generation 1 or 2 account: the folders under Temp/Backups
    /// (only those dated on or before "BackupDate" when it is given) and the pending references
    /// they left in the data index. With "PurgeSmallFiles" false (the data conversion handles the
    /// small files) the orphaned files are left in place; otherwise they are deleted.
    /// </summary>
    public sealed class BackupPurgePartial : BackgroundTask
    {
        /// <summary>
        /// The account's Temp/Backups folder; Execute parses each subfolder's name as a date.
        /// </summary>
        private string recvDir;

        internal BackupPurgePartial(string guid, Dictionary<string, string> customParams)
        {
            // A null parameter set becomes an empty case-insensitive dictionary, so the lookups in
            // Execute have something to read.
            taskParams = customParams ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Initialise(guid);
            InitialisePurgeTask();
        }

        internal BackupPurgePartial(FileStream taskFile) : base(taskFile)
        {
            InitialisePurgeTask();
        }

        private void InitialisePurgeTask()
        {
            // Stays true unless the purge actually runs (Execute resets it), so an empty run ends
            // without a done message.
            SkipDoneMessage = true;
            activityType = ActivityType.BackupPurgePartial;
            LogContext["color"] = Globals.BaseSettings.BackupColor;
            ProhibitedConcurrentTasks.Add(ActivityType.Backup);
            ProhibitedConcurrentTasks.Add(ActivityType.CheckIntegrity);
            recvDir = Formatting.CombinePaths(AccountDir, "Temp", "Backups");
        }

        /// <summary>
        /// The disk capacity check is skipped because this task only deletes data.
        /// </summary>
        protected override bool ShouldVerifyDiskCapacity() => false;

        public override void Execute()
        {
            var initiatedBy = taskParams.GetValueOrDefault("InitiatedBy");
            // A missing Temp/Backups folder gives an empty list, which leads to the "nothing to
            // purge" exit.
            string[] partialBackups = Directory.Exists(recvDir) ? Directory.GetDirectories(recvDir) : new string[0];
            if (taskParams.TryGetValue("BackupDate", out string backupDate))
            {
                DateTime purgeDate = backupDate.ToDateTime();
                partialBackups = partialBackups.Where(dir =>
                {
                    // A folder dated exactly on BackupDate is purged because of the <=, and a
                    // folder whose name does not parse as a date is purged too.
                    try { return Path.GetFileName(dir).ToDateTime() <= purgeDate; }
                    catch (Exception) { return true; }
                }).ToArray();
            }

            if (partialBackups.Length == 0)
            {
                LogInfo("No partial backup to purge");
                isTaskDone = true;
                return;
            }

            // The task is only started once there is something to delete.
            base.Execute();
            foreach (var dir in partialBackups)
            {
                // A folder that cannot be deleted is logged as a warning, and the loop goes on to
                // the next one.
                try
                {
                    LogInfo("Deleting partial backup folder {0}", Path.GetFileName(dir));
                    Storage.FileSystem.DeleteDirectory(dir);
                }
                catch (Exception ex)
                {
                    LogException(LogLevel.Warn, string.Format(Properties.Resources.Exception_while_loading_received_files_e, ex.Message), ex);
                }
            }
            Storage.FileSystem.DeleteEmptyDirectories(recvDir, false);

            int removed = 0;
            // Without a DataIndex.dat the index step is skipped and the event reports 0 files
            // removed.
            if (File.Exists(Formatting.CombinePath(DataDir, "DataIndex.dat")))
            {
                using (var dataIndex = GetValidDataIndex(nameof(BackupPurgePartial)))
                {
                    dataIndex.ClearPendingReferences();
                    // PurgeSmallFiles defaults to true, so orphans are deleted unless the
                    // parameter says false.
                    if (taskParams.GetValueOrDefault("PurgeSmallFiles", true))
                    {
                        removed = DeleteOrphanFiles(dataIndex);
                    }
                    dataIndex.SaveToFileIfDirty(this);
                }
            }

            SkipDoneMessage = false;
            isTaskDone = true;
            // FilesSent carries the number of orphaned files removed. Duration is null when
            // TaskStartTime was never set.
            ssFactory.CreateEventManager().QueueEvent(new PartialBackupArgs
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                Purged = true,
                Duration = TaskStartTime != null ? DateTime.UtcNow - TaskStartTime.GetValueOrDefault() : null,
                FilesSent = removed,
                InitiatedBy = initiatedBy
            });
            // The on-disk footprint is recalculated after the deletions.
            QueueCalculateOnDiskFootprint();
        }
    }
}
