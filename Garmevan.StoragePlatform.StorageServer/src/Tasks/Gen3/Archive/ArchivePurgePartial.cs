/*
 * Deletes leftover partial-archive folders under the account's Temp/Archives directory, then
 * removes orphan files from the data index and reports the outcome as an event. Both constructors
 * end in InitialisePurgeTask, which sets the activity type, lists the task types that must not run
 * alongside, and builds the folder path from AccountDir. When an ArchiveDate parameter is given,
 * only folders whose names parse as dates on or before it, or do not parse at all, are deleted. If
 * nothing is left to delete, Execute marks the task done and returns before calling base.Execute.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Archive {
    /// <summary>
    /// Purge partial archive files and folders
    /// </summary>
    public class ArchivePurgePartial : BackgroundTaskGen3 {
        /// <summary>
        /// Parent folder whose immediate subfolders are the purge candidates; built from AccountDir
        /// in InitialisePurgeTask.
        /// </summary>
        private string recvDir;

        /// <summary>
        /// Create a new <see cref="ArchivePurgePartial"/> task.
        /// </summary>
        internal ArchivePurgePartial(string guid, Dictionary<string, string> customParams)
        {
            // A null argument becomes an empty dictionary, so neither InitiatedBy nor ArchiveDate
            // is found and every subfolder is purged.
            taskParams = customParams ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Initialise(guid);
            // Runs after Initialise, so AccountDir is read only once base setup for this guid is
            // done.
            InitialisePurgeTask();
        }

        /// <summary>
        /// Restores a persisted task; the base constructor runs before InitialisePurgeTask.
        /// </summary>
        internal ArchivePurgePartial(FileStream taskFile) : base (taskFile) {

            InitialisePurgeTask();
        }

        private void InitialisePurgeTask()
        {
            // Stays true on both early-return paths in Execute and is cleared only after a full
            // run.
            SkipDoneMessage = true;
            activityType = ActivityType.ArchivePurgePartial;
            LogContext["color"] = Globals.BaseSettings.ArchiveColor;
            ProhibitedConcurrentTasks.Add(ActivityType.RetentionDelete);
            ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheckQuick);
            ProhibitedConcurrentTasks.Add(ActivityType.Compress);
            ProhibitedConcurrentTasks.Add(ActivityType.ArchiveCreate);
            ProhibitedConcurrentTasks.Add(ActivityType.Upgrade);
            ProhibitedConcurrentTasks.Add(ActivityType.ArchiveRetrieveFiles);
            ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheckFull);

            // For example, AccountDir joined with Temp and Archives gives
            // AccountDir/Temp/Archives.
            recvDir = Formatting.CombinePaths(AccountDir, "Temp", "Archives");
        }

        /// <inheritdoc />
        protected override bool ShouldVerifyDiskCapacity() {
            // No capacity check, since this task only deletes data.
            return false;
        }

        /// <inheritdoc />
        public override void Execute()
        {
            var initiator = taskParams.GetValueOrDefault("InitiatedBy");
            if (!initiator.IsNullOrEmpty())
            {
                LogInfo("Partial archive purge initiated from " + initiator);
            }

            if (!FileSystem.DirectoryExists(recvDir))
            {
                LogInfo("No partial archives to purge");
                isTaskDone = true;
                return;
            }

            // Only top-level subfolders are candidates; loose files in recvDir are never listed.
            var toDelete = FileSystem.GetEntries(recvDir, ReturnDirectories.OnlyDirectories, SearchOption.TopDirectoryOnly).ToArray();

            if (taskParams.ContainsKey("ArchiveDate"))
            {
                var archiveDate = taskParams["ArchiveDate"].ToDateTime();
                toDelete = toDelete.Where(dir => {
                    try
                    {
                        // A folder is kept only when its name parses as a date later than the
                        // requested archive date; equal or earlier dates are purged.
                        return dir.Name.ToDateTime() <= archiveDate;
                    }
                    catch (Exception)
                    {
                        // If we can't convert folder name to a date, then play it safe and allow deletion
                        return true;
                    }
                }).ToArray();
            }

            // Covers both an empty folder and a date filter that kept every folder.
            if (toDelete.Length == 0)
            {
                LogInfo("No partial archive to purge");
                isTaskDone = true;
                return;
            }

            base.Execute();

            foreach (var dir in toDelete)
            {
                try
                {
                    LogInfo("Deleting partial archive folder {0}", dir.FullPath);
                    // A failed deletion is logged as a warning and the loop moves on to the next
                    // folder.
                    FileSystem.DeleteDirectory(dir.FullPath);
                }
                catch (Exception e)
                {
                    LogException(LogLevel.Warn, string.Format(Garmevan.StoragePlatform.StorageServer.Properties.Resources.Exception_while_loading_received_files_e, e.Message), e);
                }
            }

            LogDebug("Deleting {0}", recvDir);
            // Clears empty folders left under recvDir after the deletions.
            FileSystem.DeleteEmptyDirectories(recvDir, false);

            int removedFiles = 0;

            using (var dataIndex = GetValidDataIndex("ArchivePurgePartial"))
            {
                if (dataIndex.WasLoadedDirty)
                {
                    LogWarn("Data index is out of date; queuing Quick Integrity Check with Fixes Enabled");
                    // The orphan scan is skipped here, so removedFiles stays 0 and the event
                    // reports no files.
                    QueueIntegrityCheck(false, false, true, null, LogLevel.Error, "ArchivePurgePartial");
                }
                else
                {
                    // Pending references are cleared before the orphan scan, and the index is
                    // written back only if it changed.
                    dataIndex.ClearPendingReferences();
                    removedFiles = DeleteOrphanFiles(dataIndex);
                    dataIndex.SaveToFileIfDirty(this);
                }
            }

            SkipDoneMessage = false;
            isTaskDone = true;

            var sseventManager = ssFactory.CreateEventManager();
            // Purged is true even when some folder deletions failed; Duration is null if
            // TaskStartTime was never set.
            sseventManager.QueueEvent(new PartialArchiveArgs()
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                Purged = true,
                Duration = TaskStartTime == null ? null : DateTime.UtcNow - TaskStartTime.Value,
                FilesSent = removedFiles,
                InitiatedBy = initiator
            });

            // Disk usage has changed, so the account's on-disk footprint is queued for
            // recalculation.
            QueueCalculateOnDiskFootprint();
        }
    }
}
