/*
 * Finds the backup whose date matches the task's BackupDate under the account's backup folder. It
 * then exports that backup's payload into a folder named after the date inside SnapshotDir, using
 * the backup's layout and the index files listed in it. Afterwards it queues a restore event with
 * the files sent, the size, the duration and whether the export completed. With no data key it
 * returns without marking the task done. Missing parameters or an unknown date end the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore
{
    /// <summary>
    /// Exports a Generation 3 backup (task parameter BackupDate) as a snapshot to
    /// SnapshotDir/&lt;BackupDate&gt;, in the form BackupSnapshotImport imports.
    /// </summary>
    public class RestoreSnapshotExport : PayloadExport
    {
        public RestoreSnapshotExport(FileStream taskFile) : base(taskFile)
        {
            LogContext["color"] = Common.Globals.BaseSettings.RestoreColor;
            activityType = ActivityType.SnapshotExport;
            // Keeps a roll-up, which removes backups, from running at the same time as the export.
            ProhibitedConcurrentTasks.Add(ActivityType.RollUp);
        }

        public override string GetTaskDescription() => "Snapshot Export";

        public override void Execute()
        {
            if (dataKey == null)
            {
                LogDebug("Encryption key not available, retry later.");
                return;
            }

            // The key check comes first, so an export without a key returns before the base setup
            // runs.
            base.Execute();
            if (!taskParams.TryGetValue("BackupDate", out string backupDateString) || !taskParams.TryGetValue("SnapshotDir", out string snapshotDir))
            {
                // The task is marked done before the throw, so a task file without these
                // parameters is finished rather than left pending.
                isTaskDone = true;
                throw new ArgumentException("BackupDate and SnapshotDir must be set");
            }

            BackupInfo backup = BackupInfo.FindBackup(BackupDir, Conversion.ToDateTime(backupDateString));
            if (backup == null)
            {
                LogError(Resources.There_is_no_backup_matching_date_x, backupDateString);
                isTaskDone = true;
                return;
            }

            // For example, SnapshotDir "S" and BackupDate "B" give the output path S combined with
            // B.
            OutputPath = Formatting.CombinePath(snapshotDir, backupDateString);
            message = Resources.Creating_Snapshot_Restore;
            BackupLayout layout = GetLayoutInfo(null, backup.FullPath);
            // ExportPayload's result decides completion, and the queued event's RestoreCompleted
            // reports the same value.
            isTaskDone = ExportPayload(backup, layout, GetIndexFilesFromLayout(layout));
            ssFactory.CreateEventManager().QueueEvent(new RestoreEventArgs
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                ClientAddress = "Snapshot to " + OutputPath,
                FilesSending = FilesSent,
                RestoreCompleted = isTaskDone,
                SizeSending = TotalSize,
                Duration = TaskStartTime is DateTime start ? DateTime.UtcNow - start : null
            });
        }
    }
}
