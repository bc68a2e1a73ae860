/*
 * Restores files from one backed-up client index into a folder on the server. Execute picks a
 * backup by date, or the latest one, and decrypts its index with dataKey. It filters entries by
 * exact path or by a prefix ending in an asterisk, builds restore chains against the data index,
 * and writes each file under the target folder. Inline entries are gathered during the same pass
 * and written afterwards as ".inline" placeholders listed in InlineFiles.txt. A restore event is
 * queued once the file loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using Garmevan.StoragePlatform.Indexing.Gen2;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using System.Text;
using System.IO;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.Common.Enums;

using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Interface;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Restore
{
    public class RestoreLocal : BackgroundTask
    {
        /// <summary>
        /// Set only when the target shares a drive root with DataDir; ShouldVerifyDiskCapacity
        /// returns it so the base class keeps checking capacity during the run.
        /// </summary>
        private bool checkDiskCap;

        public RestoreLocal(FileStream taskFile)
            : base(taskFile)
        {
            LogContext["color"] = BaseSettings.RestoreColor;
            activityType = ActivityType.RestoreLocal;
            // Verify and Restore tasks may not run at the same time as this one.
            ProhibitedConcurrentTasks.Add(ActivityType.Verify);
            ProhibitedConcurrentTasks.Add(ActivityType.Restore);
        }

        public override string GetTaskDescription()
        {
            return Resources.Local_Restore;

        }

        public override void Dispose()
        {
            // A task that returned early without finishing, such as the missing-key case in
            // Execute, is marked done here and logged as dropped from the queue.
            if (!isTaskDone)
            {
                isTaskDone = true;
                LogWarn("{0} task will be removed from the queue since it cannot be retried without manually resupplying the encryption key", GetTaskDescription());
            }
            base.Dispose();
        }

        protected override bool ShouldVerifyDiskCapacity()
        {
            return checkDiskCap;
        }

        /// <summary>
        /// The separator is appended before resolving, so a sibling such as "C:\out2\a" does not
        /// match root "C:\out\". A path like "C:\out\..\x" resolves to "C:\x" and fails. The match
        /// is ordinal and case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder + Path.DirectorySeparatorChar);
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }

        public override void Execute()
        {
            base.Execute();
            // Without the key the index cannot be read. isTaskDone is left false here, so Dispose
            // later sets it and logs the warning.
            if (dataKey == null)
            {
                LogError(Resources.Unable_to_perform_a_local_restore_without_an_encryption_key);
                SkipDoneMessage = true;
                return;
            }

            if (accountSettings.BackupOperator == true)
            {
                LogError("Local restore is not possible if the client used BackupOperator mode during backup");
                SkipDoneMessage = true;
                // Setting isTaskDone here keeps Dispose from logging the non-retry warning.
                isTaskDone         = true;
                return;
            }

            var date = taskParams
                .GetValueOrDefault("BackupDate", string.Empty)
                .ToDateTime();
            // A date that converts to DateTime.MinValue, such as a missing parameter, selects the
            // last listed backup. Enumerable.Last throws if there are none.
            var backup = date == DateTime.MinValue
                ? BackupInfo.GetBackups(BackupDir).Last()
                : BackupInfo.FindBackup(BackupDir, date);
            if (backup == null)
                throw new ArgumentException(string.Format(Resources.Invalid_backup_date_x, date), "BackupDate");

            var path = taskParams.GetValueOrDefault("Path", string.Empty).LocalizeSeparators();
            // Trailing separators are trimmed because paths below are built as target + separator
            // + relative path.
            var target = taskParams.GetValueOrDefault("Target", Formatting.CombinePath(SSGlobals.Settings.RestoreExportFolder, AccountGuid)).TrimEnd(Storage.PathSeparators);
            Renvinex.Utilities.Storage.VerifyFolderAccessibility(target, null);
            // When the restore shares a drive with the data store, capacity is checked now and
            // flagged for later checks.
            if (Comparison.SameText(Path.GetPathRoot(target), Path.GetPathRoot(DataDir)))
            {
                VerifyDiskCapacity(true);
                checkDiskCap = true;
            }
            var comparison = taskParams.GetValueOrDefault("IgnoreCase", true) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            var indexFile = Formatting.CombinePath(BackupDir, backup.FileName);
            int prefixLength = 0;
            SetMessageAndLog(Resources.Scanning_index_backed_up_on_x_for_files_matching_y, backup.Date.ToString(), path);
            // During the scan, progress is measured in bytes of the index file.
            StartProgress(Storage.FileSystem.GetEntry(indexFile).Size);
            var entries = Index.GetEntriesFromClientIndex(indexFile, dataKey, true, true, true, false, null, ClientIndexProgress);
            // For "docs\reports\*", path becomes "docs\reports\" and prefixLength is 13, so
            // "docs\reports\a.txt" restores as "a.txt". For "docs\rep*", prefixLength is 5, which
            // keeps "report.txt". A bare "*" leaves path empty, so nothing is filtered and
            // prefixLength stays 0. Exact matches also keep prefixLength 0 and recreate the full
            // logical path.
            if (path.EndsWith("*"))
            {
                // Wildcard search
                path = path.TrimEnd('*');
                if(!string.IsNullOrEmpty(path))
                {
                    prefixLength = path.LastIndexOfAny(Storage.PathSeparators) + 1;
                    entries = entries.Where(entry => entry.PathData.LocalizeSeparators().StartsWith(path, comparison));
                }
            }
            else
            {
                entries = entries.Where(entry => entry.PathData.LocalizeSeparators().Equals(path, comparison));
            }

            var inlineItems = new List<Tuple<InlineItemEntry, String, Byte[]>>();
            // Entries with metadata that are InlineItemEntry are recorded here. They have no data
            // chain, so they are written later as placeholders.
            entries = entries.ForEachInline(entry =>
            {
                if (entry.MetaData == null)
                    return;

                var inline = entry.Entry as InlineItemEntry;
                if (inline == null)
                    return;

                inlineItems.Add(Tuple.Create(inline, entry.PathData, entry.MetaData));
            });

            var restoreEntries = new RestoreEntries(AccountDir, null, dataKey)
            {
                CanReorderFiles = true,
                MustDecompressAllFiles = true
            };
            // Only LogicalFileEntry items become RestoreEntry. Each carries its own logical path
            // as UTF-8 ClientMetaData, so output paths do not depend on entry order, which
            // CanReorderFiles allows to change.
            restoreEntries.AddRange(entries
                .Select(metaEntry => new { metaEntry, fileEntry = metaEntry.Entry as LogicalFileEntry })
                .Where(a => a.fileEntry != null)
                .Select(a => new RestoreEntry(a.fileEntry.Thumbprint) { ClientMetaData = a.metaEntry.PathData.ToUtf8() }));
            StopProgress();
            // With no file entries the task ends here, before any inline placeholders are written.
            if(restoreEntries.Count == 0)
            {
                LogInfo(Resources.There_were_no_matching_files_found);
                isTaskDone = true;
                return;
            }
            int filessent = 0;
            int skipped = 0;
            long skippedSize = 0;
            string currentPath = string.Empty;
            using (var dataIndex = GetValidDataIndex(nameof(RestoreLocal)))
            {
                // Chunks are not verified, and corruption does not throw. Damaged files surface as
                // per-file failures in the loop.
                restoreEntries.BuildChains(dataIndex, this, CancellationTokenSource.Token, verifyChunks: false, throwOnCorruption: false, asyncStreams: SSGlobals.Settings.RestoreAsyncStreamsEnabled);
                long totalSize = restoreEntries.TotalSize;

                if (taskParams.GetValueOrDefault("CheckDiskSpace", true))
                {
                    SPDriveInfo di = Storage.GetDriveInfo(target);
                    // Too little space only logs a warning and marks the task done. The loop below
                    // still runs.
                    if (di != null && totalSize > di.AvailableFreeSpace)
                    {
                        LogWarn(Resources.There_is_not_enough_free_space_on_x_to_restore_all_the_files_at_least_y_is_required, target, totalSize.ToSizeStringTrimmed());
                        isTaskDone = true;
                    }
                }

                message = String.Format(Resources.Saving_x, restoreEntries.Count.QuantStr("file"));
                LogInfo(Resources.x_totalling_y_to_z, message, totalSize.ToSizeStringTrimmed(), target);
                String initialMessage = message;
                // Reset so that progress, speed and the event's SizeSending count only restore
                // bytes.
                dataPosition = 0;
                showProgressSpeed = true;
                bool overwrite = taskParams.GetValueOrDefault("OverwriteExisting", false);

                StartProgress(totalSize);
                for (int i = 0; i < restoreEntries.Count; i++)
                {
                    // Stopping returns at once, which skips the summary, the event and the inline
                    // placeholders.
                    if (Terminated)
                        return;
                    using (var entry = restoreEntries[i])
                    {
                        var logicalPath = entry.ClientMetaData.FromUtf8().LocalizeSeparators();
                        // The matched prefix and any leading separator are removed, and ':'
                        // becomes '_'. With prefixLength 0, "C:\data\a.txt" becomes
                        // "C_\data\a.txt".
                        var relativePath = logicalPath.Substring(prefixLength).TrimStart(Path.DirectorySeparatorChar).Replace(':', '_');
                        var absolutePath = currentPath = target + Path.DirectorySeparatorChar + relativePath;
                        LogTrace("Restoring {0} to {1}", logicalPath, absolutePath);
                        bool incomplete = false;
                        try
                        {
                            // Rejects logical paths whose ".." segments would place the file
                            // outside target.
                            if (!IsInsideFolder(target, absolutePath))
                                throw new InvalidOperationException(string.Format("Path {0} resolves outside of {1}", logicalPath, target));

                            if (!overwrite)
                            {
                                FileInformation existing = Storage.FileSystem.GetEntry(absolutePath);
                                if (existing != null)
                                {
                                    LogDebug("Target already exists: {0}", absolutePath);
                                    // A skipped file still advances progress, by the size of the
                                    // file already on disk, so the bar can still reach its total.
                                    AdvancePositionThreadSafe(existing.Size);
                                    skipped++;
                                    skippedSize += existing.Size;
                                    continue;
                                }
                            }

                            entry.DataFile.SyncChainWithDataIndexEntry(dataIndex);
                            using (WrapperStream dataStream = entry.DataFile.GetResultingDataStream())
                            using (var dest = Storage.FileSystem.OpenFile(absolutePath, FileMode.Create, FileAccess.Write, FileShare.None, FileOptions.SequentialScan))
                            {
                                // Presizing the destination to the expected size reserves the
                                // space at once. A copy that fails, is stopped or runs short is
                                // deleted below, so no full-size file with a zero tail is left
                                // for a later run to skip as existing.
                                incomplete = true;
                                // From here until the copy completes, any exception deletes the
                                // partly written file in the catch block.
                                dest.SetLength(entry.Thumbprint.Size);
                                long oldPos = 0;
                                // The callback receives a cumulative count. Only the delta since
                                // the last call is added to progress, and returning false stops
                                // the copy once the task is terminated.
                                dataStream.CopyTo(dest, entry.Thumbprint.Size, (bytesCopied, bytesTotal) =>
                                {
                                    AdvancePositionThreadSafe(bytesCopied - oldPos);
                                    oldPos = bytesCopied;
                                    return !Terminated;
                                });
                                // A stopped or short copy reaches this check and throws. The catch
                                // then deletes the file.
                                if (oldPos != entry.Thumbprint.Size)
                                    throw new EndOfStreamException(string.Format("Restored {0} of {1} bytes", oldPos, entry.Thumbprint.Size));
                            }
                            incomplete = false;
                            // Interlocked keeps the count correct if the progress machinery
                            // touches it from another thread. The remaining count is shown in the
                            // task message.
                            int filesdone = Interlocked.Increment(ref filessent);
                            message = String.Format(Resources.x_y_remaining, initialMessage, (restoreEntries.Count - filesdone));
                        }
                        catch (Exception ex)
                        {
                            // Only a file this run created is deleted. A failure before opening,
                            // such as the path check, leaves existing files alone.
                            if (incomplete)
                                Storage.DeleteFile(absolutePath, true);
                            LogException(LogLevel.Debug, ex.Message, ex);
                            LogWarn(Resources.Could_not_restore_x_to_y, logicalPath, absolutePath);
                        }
                    }
                    // Clearing the slot lets each entry's resources be released as the loop
                    // advances.
                    restoreEntries[i] = null;
                }
            }
            SetMessageAndLog(Resources.x_restored_in_y, filessent.QuantStr("file"), GetProgressTimeAndSpeed());
            isTaskDone = true;

            // NOTE  Leave this code here for large restores.  
            // Operators may be able to check status on large restores.

            DateTime eventSentTime = DateTime.UtcNow;
            // Clamped to at least one second to avoid dividing by zero. For example, 500 bytes in
            // 0.2 s gives seconds = 1 and 500 B/s when BytesPerSec is 0.
            double seconds = Math.Max((eventSentTime - ProgressStartTime).TotalSeconds, 1);
            var esm = ssFactory.CreateEventManager();
            var restoreEvent = new RestoreEventArgs
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                BytesSentPerSec = (BytesPerSec == 0 ? (long)(dataPosition / seconds) : BytesPerSec),
                ClientAddress = "TaskFile restore to " + target,
                FilesSending = filessent,
                RestoreType = (int)RestoreType.Alternate,
                RestoreCompleted = isTaskDone,
                SizeSending = dataPosition,
                Duration = (TaskStartTime is DateTime startTime) ? (DateTime.UtcNow - startTime) : null
            };
            // A zero TimeSpan queues the event with no delay.
            esm.QueueEvent(restoreEvent, new TimeSpan());

            StopProgress();

            if (inlineItems.Count > 0)
            {
                // The list is written inside target beside the placeholders. File.WriteAllText
                // replaces any earlier list.
                String inlineFilesListPath = Formatting.CombinePath(target, "InlineFiles.txt");
                LogInfo("Creating {0} inline entries; which are listed in {1}", inlineItems.Count, inlineFilesListPath);
                // The capacity is only an initial hint in characters and grows as lines are
                // appended.
                var inlineFilesListBuilder = new StringBuilder(inlineItems.Count);
                foreach (var item in inlineItems)
                {
                    var logicalPath = item.Item2.LocalizeSeparators();
                    // Uses the same path mapping as the file loop, so placeholders sit where the
                    // file would have been restored.
                    var relativePath = logicalPath.Substring(prefixLength).TrimStart(Path.DirectorySeparatorChar).Replace(':', '_');
                    var absolutePath = Formatting.CombinePath(target, relativePath);
                    // Inline paths get the same outside-of-target check, but are only logged and
                    // skipped.
                    if (!IsInsideFolder(target, absolutePath))
                    {
                        LogWarn(Resources.Could_not_restore_x_to_y, logicalPath, absolutePath);
                        continue;
                    }
                    //Create placeholder file to ensure the file will exist on disk.
                    using (var inlineStream = Storage.CreateFile(absolutePath + ".inline")) inlineStream.Write(item.Item3);
                    // Each listed line is the relative path without the ".inline" suffix.
                    inlineFilesListBuilder.AppendLine(relativePath);
                }
                File.WriteAllText(inlineFilesListPath, inlineFilesListBuilder.ToString());
            }

            // Skipped files are reported with their total size on disk, not the size from the
            // backup.
            if (skipped > 0)
                LogInfo(Resources.Skipped_x_files_that_existed_in_the_target_folder, skipped.QuantStr("file"), skippedSize.ToSizeStringTrimmed());
        }
    }
}
