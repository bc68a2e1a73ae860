/*
 * Makes a finalise-pending archive live. Execute looks among the account's archives for the one
 * flagged finalise-pending whose date, converted to file-name form, equals the ARCHIVEDATE
 * parameter; if there is none, it ends quietly with no done message. Otherwise it starts the task,
 * deletes that archive's folder under Temp/Archives, clears the flag and queues a footprint
 * recalculation. If the delete fails, only a warning is logged, so the flag is cleared and the
 * folder stays behind.
 */
using System;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Archive
{
    /// <summary>
    /// Finalises an archive whose files have all arrived (queued by the backups helper for the
    /// oldest archive marked "finalise pending"): its temporary receive folder is removed and the
    /// flag is cleared, which makes the archive live.
    /// </summary>
    public class ArchiveFinalise : BackgroundTaskGen3
    {
        internal ArchiveFinalise(FileStream taskFile) : base(taskFile)
        {
            // Reported under the ArchiveCreate activity. It may not run alongside a partial
            // archive purge or a retention delete.
            activityType = ActivityType.ArchiveCreate;
            LogContext["color"] = Globals.BaseSettings.ArchiveColor;
            ProhibitedConcurrentTasks.Add(ActivityType.ArchivePurgePartial);
            ProhibitedConcurrentTasks.Add(ActivityType.RetentionDelete);
        }

        /// <inheritdoc />
        public override void Execute()
        {
            var archiveDate = taskParams.GetValueOrDefault(TaskParameterNames.ARCHIVEDATE);
            // A missing or empty ARCHIVEDATE gives no archive, and so leads to the quiet exit.
            var archive = archiveDate.IsNullOrEmpty()
                ? null
                : BackupInfo.GetArchives(BackupDir).FirstOrDefault(a => a.IsFinalizePending && Conversion.ToFileName(a.Date) == archiveDate);
            if (archive == null)
            {
                LogInfo("No archive awaiting finalisation for {0}", archiveDate);
                SkipDoneMessage = true;
                isTaskDone = true;
                return;
            }

            // The task is started only after a matching archive is found.
            base.Execute();

            message = Resources.Finalising_archive__removing_temporary_folders;
            var tempDir = Formatting.CombinePaths(AccountDir, "Temp", "Archives", archive.FileName);
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Storage.FileSystem.DeleteDirectory(tempDir);
                }
            }
            catch (Exception e)
            {
                LogException(NLog.LogLevel.Warn, string.Format(Resources.Could_not_delete_contents_of_Temp_Archives_directory___0_, tempDir), e);
            }

            // The flag is cleared even when the temporary folder could not be deleted.
            archive.IsFinalizePending = false;
            LogInfo(Resources.Archive_Completed);
            isTaskDone = true;
            QueueCalculateOnDiskFootprint();
        }
    }
}
