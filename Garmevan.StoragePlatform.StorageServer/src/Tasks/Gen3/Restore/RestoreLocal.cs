/*
 * Restores files from one Generation 3 backup into a folder on this server. Execute chooses the
 * backup, reads its client index with the account's data key, and keeps the entries that match
 * Path either exactly or by prefix. Then, with one data index open, it writes each file's patched
 * data below Target, advancing progress by the bytes written. Per-file failures are logged and
 * skipped. The run ends with a summary message and a RestoreEventArgs event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore
{
    /// <summary>
    /// Restores files of a Generation 3 backup to a folder of this server (task parameters
    /// BackupDate, Path with an optional trailing *, Target, IgnoreCase, OverwriteExisting), as the
    /// Generation 1 local restore does: each file's data with its patches applied.
    /// </summary>
    public class RestoreLocal : BackgroundTaskGen3
    {
        /// <summary>
        /// A local restore may not run alongside a verify or a client restore of the account.
        /// </summary>
        public RestoreLocal(FileStream taskFile) : base(taskFile)
        {
            LogContext["color"] = Common.Globals.BaseSettings.RestoreColor;
            activityType = ActivityType.RestoreLocal;
            ProhibitedConcurrentTasks.Add(ActivityType.Verify);
            ProhibitedConcurrentTasks.Add(ActivityType.Restore);
        }

        public override string GetTaskDescription() => Resources.Local_Restore;

        /// <summary>The key is given in the task file only, so a failed restore is not retried.</summary>
        public override void Dispose()
        {
            isTaskDone = true;
            base.Dispose();
        }

        protected override bool ShouldVerifyDiskCapacity() => false;

        /// <summary>
        /// Both paths are made full first, so ".." segments are resolved; the separator added to
        /// folder stops a sibling such as "out2" from matching "out". Example: folder C:\out and
        /// path C:\out\..\x\f resolve to C:\out\ and C:\x\f, so the result is false. The comparison
        /// is case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path) =>
            Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder + Path.DirectorySeparatorChar), StringComparison.Ordinal);

        public override void Execute()
        {
            // If there is no key, the method returns without marking the task done; Dispose then
            // marks it done.
            base.Execute();
            if (dataKey == null)
            {
                LogError(Resources.Unable_to_perform_a_local_restore_without_an_encryption_key);
                SkipDoneMessage = true;
                return;
            }

            // A date that parses to DateTime.MinValue selects the latest backup. Any other date
            // must match a backup, or an ArgumentException naming BackupDate is thrown.
            DateTime date = taskParams.GetValueOrDefault("BackupDate", string.Empty).ToDateTime();
            BackupInfo backup = date == DateTime.MinValue
                ? BackupInfo.GetBackups(BackupDir).Last()
                : BackupInfo.FindBackup(BackupDir, date);
            if (backup == null)
            {
                throw new ArgumentException(string.Format(Resources.Invalid_backup_date_x, date), "BackupDate");
            }

            // Separators are localised so the path compares like the localised PathData of each
            // entry.
            string path = taskParams.GetValueOrDefault("Path", string.Empty).LocalizeSeparators();
            // Target defaults to RestoreExportFolder/AccountGuid. Trailing separators are trimmed
            // so the later join adds exactly one.
            string target = taskParams.GetValueOrDefault("Target", Formatting.CombinePath(SSGlobals.Settings.RestoreExportFolder, AccountGuid)).TrimEnd('/', '\\');
            Directory.CreateDirectory(target);
            StringComparison comparison = taskParams.GetValueOrDefault("IgnoreCase", true) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            bool overwrite = taskParams.GetValueOrDefault("OverwriteExisting", false);

            SetMessageAndLog(Resources.Scanning_index_backed_up_on_x_for_files_matching_y, backup.Date.ToString(), path);
            backup.DataKey = dataKey;
            IEnumerable<IndexMetaEntry> entries = Index.GetEntriesFromClientIndex(backup.FullPath, backup.Layout, true, true, true);
            int prefixLength = 0;
            // A trailing * turns Path into a prefix. prefixLength reaches just past the prefix's
            // last separator, so files keep their path below that folder. Example: "\Docs\Rep*"
            // gives prefix "\Docs\Rep" and prefixLength 6, so "\Docs\Report\a.txt" is written as
            // "Report\a.txt" under Target.
            if (path.EndsWith("*"))
            {
                path = path.TrimEnd('*');
                prefixLength = path.LastIndexOfAny(new[] { '/', '\\' }) + 1;
                entries = entries.Where(entry => entry.PathData != null && entry.PathData.LocalizeSeparators().StartsWith(path, comparison));
            }
            else
            {
                // For an exact match prefixLength stays 0, so the file's whole path is recreated
                // under Target.
                entries = entries.Where(entry => entry.PathData != null && entry.PathData.LocalizeSeparators().Equals(path, comparison));
            }

            // Only file entries with a non-empty thumbprint are restored.
            var files = entries
                .Where(entry => entry.Entry is LogicalFileEntry file && !file.Thumbprint.IsEmpty)
                .Select(entry => new { Path = entry.PathData.LocalizeSeparators(), File = (LogicalFileEntry)entry.Entry })
                .ToList();
            // When nothing matches, the task finishes without opening the data index.
            if (files.Count == 0)
            {
                LogInfo(Resources.There_were_no_matching_files_found);
                isTaskDone = true;
                return;
            }

            int filesRestored = 0;
            // The progress total is the sum of thumbprint sizes, and each file advances it by the
            // bytes actually written.
            long totalSize = files.Sum(file => file.File.Thumbprint.Size);
            StartProgress(totalSize);
            showProgressSpeed = true;
            using (DataIndex dataIndex = GetValidDataIndex(nameof(RestoreLocal)))
            {
                foreach (var file in files)
                {
                    // A terminated task returns without marking itself done and without queuing
                    // the event.
                    if (Terminated)
                    {
                        return;
                    }

                    // Colons become underscores (for example "C:" becomes "C_"), and leading
                    // separators are trimmed before the join.
                    string relativePath = file.Path.Substring(prefixLength).TrimStart('/', '\\').Replace(':', '_');
                    string absolutePath = target + Path.DirectorySeparatorChar + relativePath;
                    try
                    {
                        // This check is inside the try, so a path that escapes Target is logged
                        // and skipped like any other failure.
                        if (!IsInsideFolder(target, absolutePath))
                        {
                            throw new InvalidOperationException(string.Format("Path {0} resolves outside of {1}", file.Path, target));
                        }

                        // Existing files are kept unless OverwriteExisting is set; skipped files
                        // neither count as restored nor advance progress.
                        if (!overwrite && File.Exists(absolutePath))
                        {
                            LogDebug("Target already exists: {0}", absolutePath);
                            continue;
                        }

                        // A thumbprint missing from the index throws into the catch, so only that
                        // file is skipped.
                        InstanceEntry instance = dataIndex.GetEntry(file.File.Thumbprint)
                                                 ?? throw new FileNotFoundException(Resources.File_not_found_in_Index, file.File.Thumbprint.ToShortString(true));
                        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath));
                        // The data stream has the patches applied. FileMode.Create truncates an
                        // existing target when overwriting.
                        using (var dataFile = new DataFileGen3(dataIndex, instance, CancellationTokenSource.Token))
                        using (Stream data = dataFile.GetResultingDataStream())
                        using (var destination = new FileStream(absolutePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            data.CopyTo(destination);
                            AdvancePositionThreadSafe(destination.Length);
                        }

                        filesRestored++;
                    }
                    catch (Exception ex)
                    {
                        LogException(LogLevel.Debug, ex.Message, ex);
                        LogWarn(Resources.Could_not_restore_x_to_y, file.Path, absolutePath);
                    }
                }
            }

            // filesRestored counts only the files actually written.
            SetMessageAndLog(Resources.x_restored_in_y, filesRestored.QuantStr("file"), GetProgressTimeAndSpeed());
            isTaskDone = true;
            // SizeSending is the progress position, that is, the bytes written; Duration is null
            // when no start time was recorded.
            ssFactory.CreateEventManager().QueueEvent(new RestoreEventArgs
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                ClientAddress = "TaskFile restore to " + target,
                FilesSending = filesRestored,
                RestoreType = (int)RestoreType.Alternate,
                RestoreCompleted = true,
                SizeSending = dataPosition,
                Duration = TaskStartTime is DateTime start ? DateTime.UtcNow - start : null
            }, new TimeSpan());
        }
    }
}
