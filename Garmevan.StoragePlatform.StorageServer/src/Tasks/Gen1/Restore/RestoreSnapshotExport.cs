/*
 * Exports one dated backup of an account into a snapshot folder, re-encrypting its index and data
 * with the cached user key. Execute looks up the key, finds the backup in the backup directory or
 * else on the HSM drive, and builds outputPath. RestoreSnapshotGen2 then runs in a fixed order:
 * ExportIndexFileGen2 writes the index to a pending file and collects one RestoreEntry per logical
 * file, ExportDataGen2 copies each entry's data into its own file, and only then is the index
 * renamed to Index.dat. outputPath, dataPosition, message and isTaskDone are shared state read and
 * written across these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Comparison = Renvinex.Utilities.Strings.Comparison;
using Conversion = Renvinex.Utilities.Strings.Conversion;
using Formatting = Renvinex.Utilities.Strings.Formatting;
using Serialization = Renvinex.Utilities.Strings.Serialization;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Restore
{
    /// <summary>
    /// Runs as a background snapshot restore task that cannot run alongside file or folder
    /// restores.
    /// </summary>
    public class RestoreSnapshotExport : BackgroundTask
    {
        /// <summary>
        /// Parsed from the BackupDate task parameter and used to pick the backup.
        /// </summary>
        private DateTime backupDate;

        /// <summary>
        /// SnapshotDir joined with the raw BackupDate string; every later step writes under this
        /// folder.
        /// </summary>
        private string outputPath;

        /// <summary>
        /// Set to true only when the snapshot is written to the same drive root as DataDir.
        /// </summary>
        private bool checkDiskCap;

        public RestoreSnapshotExport(FileStream taskFile)
                 : base(taskFile)
        {
            activityType = ActivityType.SnapshotRestore;
            LogContext["color"] = BaseSettings.RestoreColor;
            ProhibitedConcurrentTasks.Add(ActivityType.FileRestore);
            ProhibitedConcurrentTasks.Add(ActivityType.FolderRestore);
        }

        public override string GetTaskDescription()
        {
            return Resources.Snapshot_Restore;
        }

        /// <summary>
        /// Returns false until Execute finds that the output shares a root with DataDir.
        /// </summary>
        protected override bool ShouldVerifyDiskCapacity()
        {
            return checkDiskCap;
        }

        /// <summary>
        /// Returns early without marking the task done when the key is missing, as the log says to
        /// retry later; a missing BackupDate marks it done before throwing.
        /// </summary>
        public override void Execute()
        {
            byte[] value;

            // The cache is keyed by the hex SHA-1 of the account GUID; if the key is absent,
            // TryGetValue leaves value null.
            SSGlobals.DataKeyCache.TryGetValue(Conversion.ToHex(Conversion.ToSHA1Hash(AccountGuid)), out value);
            if (dataKey == null || value == null)
            {
                LogDebug("Encryption key not available, retry later.");
                return;
            }

            base.Execute();

            if (!taskParams.TryGetValue("BackupDate", out string backupDateString))
            {
                isTaskDone = true;
                throw new Exception("BackupDate not set");
            }

            backupDate = Conversion.ToDateTime(backupDateString);

            // Searches the regular backup directory first; the HSM directory is only a fallback.
            BackupInfo info = BackupInfo.FindBackup(BackupDir, backupDate, false, false, false, false);
            // Grab backup on HSM drive
            if (info == null)
            {
                string accountHsmDir = GetHsmAccountDir();
                if (accountHsmDir != null)
                {
                    info = BackupInfo.FindBackup(Formatting.CombinePath(accountHsmDir, "Backups"), backupDate, false, false, false, false);
                    if (info != null)
                    {
                        // Switches to the HSM account directory only once a matching backup is
                        // found there.
                        SwitchToHsmAccountDir(accountHsmDir);
                    }
                }

                if (info == null)
                {
                    LogError(Resources.There_is_no_backup_matching_date_x, backupDate);
                    isTaskDone = true;
                    return;
                }
            }

            // The unparsed date string names the folder, e.g. SnapshotDir "S:\Snaps" with
            // BackupDate "x" gives "S:\Snaps\x".
            outputPath = Formatting.CombinePath(taskParams["SnapshotDir"], backupDateString);
            Directory.CreateDirectory(outputPath);
            message = Resources.Creating_Snapshot_Restore;
            LogDebug(message);

            // Compares roots such as "C:\" against "C:\"; only then can the export eat into the
            // data drive, so capacity is checked at once and on later calls.
            if (Comparison.SameText(Path.GetPathRoot(outputPath), Path.GetPathRoot(DataDir)))
            {
                VerifyDiskCapacity(true);
                checkDiskCap = true;
            }

            // On failure isTaskDone stays unset here; EnoughDiskSpace sets it to false explicitly.
            if (!RestoreSnapshotGen2(info, value))
            {
                return;
            }

            message = Resources.Finished_creating_restore_snapshot;
            LogInfo(Resources.Snapshot_Restore_was_saved_to_x, outputPath);

            // BackupOperator is nullable; only an explicit true writes the ReadMe note.
            if (accountSettings.BackupOperator.HasValue && accountSettings.BackupOperator.Value)
            {
                LogInfo("Note that the account was using Backup Operator mode when the data was backed up.");
                Serialization.SaveToFile("Note that the account was using Backup Operator mode when the data was backed up.",
                                         Formatting.CombinePath(outputPath, "ReadMe.txt"));
            }

            isTaskDone = true;
        }

        /// <summary>
        /// Clears the folder first, so an earlier partial export never mixes with this one.
        /// </summary>
        private bool RestoreSnapshotGen2(BackupInfo info, byte[] userKey)
        {
            // Clean up any existing export
            Storage.FileSystem.DeleteDirectoryContents(outputPath);

            // Read backup index
            string indexPathIn = Formatting.CombinePath(BackupDir, info.FileName);
            // Writes the index under a pending name and renames it only after all data is
            // exported, so a failed run never leaves an Index.dat.
            string indexPathOut = Formatting.CombinePath(outputPath, "Index.dat.pending");
            RestoreEntries restoreEntries = ExportIndexFileGen2(info, userKey, indexPathIn, indexPathOut);

            if (!ExportDataGen2(userKey, restoreEntries))
            {
                return false;
            }

            Storage.MoveFile(indexPathOut, Formatting.CombinePath(outputPath, "Index.dat"));
            return true;
        }

        /// <summary>
        /// Builds chains for every entry, sorts them for disk order, checks free space, then writes
        /// each entry to a file named from its thumbprint. Returns false on termination, low space
        /// or an IOException.
        /// </summary>
        private bool ExportDataGen2(byte[] userKey, RestoreEntries restoreEntries)
        {
            string compression = taskParams.GetValueOrDefault("Compression",
                                                              accountSettings.ClientVersion < new Version("6.2.8.0")
                                                              ? "Zlib"
                                                              : "Chunked, Lz4");
            CompressionFormat format = Conversion.ToEnum<CompressionFormat>(compression);
            // Chunk verification is requested only for the chunked LZ4 format.
            bool verifyChunks = format == CompressionFormat.ChunkedLz4;
            bool asyncStreamsEnabled = taskParams.GetValueOrDefault("AsyncStreamsEnabled", SSGlobals.Settings.RestoreAsyncStreamsEnabled);

            using (var dataIndex = GetValidDataIndex(nameof(RestoreSnapshotExport)))
            {
                if (UsingHsmAccountDir)
                {
                    // For HSM backups the data index is set to release immediately.
                    dataIndex.ReleaseImmediately = true;
                }

                // Chains must be built before sorting and before TotalSize is read, as both rely
                // on them.
                restoreEntries.BuildChains(dataIndex, this, CancellationTokenSource.Token, verifyChunks, false, asyncStreamsEnabled);
                restoreEntries.SortForOptimalDiskAccess(this);

                long totalSize = restoreEntries.TotalSize;
                if (!EnoughDiskSpace(totalSize))
                {
                    return false;
                }

                message = string.Format(Resources.Saving_x, Formatting.QuantStr(restoreEntries.Count, Resources.file));
                LogInfo(Resources.x_totaling_y, message, Formatting.ToSizeStringTrimmed(totalSize));
                string messageBase = message;

                // Progress restarts from zero, as index export used its own progress phase.
                dataPosition = 0;
                showProgressSpeed = true;
                bool isDone = false;
                int sentCount = 0;
                StartProgress(totalSize, false, null);

                try
                {
                    for (int n = 0; n < restoreEntries.Count; n++)
                    {
                        if (Terminated)
                        {
                            return false;
                        }

                        // Disposing each entry at the end of its iteration, and nulling its slot
                        // below, frees it as the loop moves on.
                        using (var currentRestoreEntry = restoreEntries[n])
                        {
                            currentRestoreEntry.DataFile.SyncChainWithDataIndexEntry(dataIndex);

                            string filename = Formatting.CombinePath(outputPath, currentRestoreEntry.Thumbprint.GetFileName());
                            FileInformation fileInfo = Storage.FileSystem.GetEntry(filename);
                            // The folder was emptied at the start, so an existing file here comes
                            // from an earlier entry with the same thumbprint. Its size still
                            // counts toward progress.
                            if (fileInfo != null)
                            {
                                // Already exported
                                dataPosition += fileInfo.Size;
                                continue;
                            }

                            // Setup data stream
                            WrapperStream outputStream = Storage.CreateUncachedFile(filename, 0L)
                                                       .EncryptWithBlowfishCBC(userKey)
                                                       .AsyncWrite(false, currentRestoreEntry.Thumbprint.Size);

                            try
                            {
                                WrapperStream inputStream = currentRestoreEntry.DataStream;
                                // The version byte is 1 for clients below 7.0.3 and 2 otherwise,
                                // and is applied only to a chunked compression stream.
                                byte compressionVersion = accountSettings.ClientVersion < new Version("7.0.3") ? (byte)0x01 : (byte)0x02;

                                try
                                {
                                    if (currentRestoreEntry.MustDecompressSource)
                                    {
                                        // When the source must be decompressed, a compression
                                        // layer in the chosen format is put in front of the
                                        // encrypting writer, and outputStream becomes the
                                        // outermost wrapper.
                                        Stream decompressor = outputStream.Compress(false, format);
                                        if (decompressor is ChunkedCompressionStreamGen1 decompressorChunked)
                                        {
                                            decompressorChunked.ThreadCount = SSGlobals.Settings.RestoreCompressionThreads;
                                            decompressorChunked.Version = compressionVersion;
                                        }

                                        outputStream = decompressor.AsyncWrite(false, currentRestoreEntry.Thumbprint.Size);
                                    }

                                    // Progress is fed as deltas: the copy callback reports a
                                    // running total, and only the bytes added since the last call
                                    // are added to the shared position. The seed is zero, as the
                                    // callback counts from zero for each file, so the first delta
                                    // is the bytes copied so far.
                                    long oldPos = 0;
                                    inputStream.CopyTo(outputStream,
                                                       (copied, total) =>
                                                       {
                                                           AdvancePositionThreadSafe(copied - oldPos);
                                                           oldPos = copied;
                                                           return true;
                                                       });

                                    // Counts only files actually written; skipped duplicates are
                                    // not included.
                                    Interlocked.Increment(ref sentCount);
                                }
                                finally
                                {
                                    // Disposes the outermost output wrapper and then the input,
                                    // even when the copy throws.
                                    outputStream.Dispose();
                                    inputStream?.Dispose();
                                }
                            }
                            catch (IOException)
                            {
                                LogError(Resources.Could_not_export_file_to_export_folder_x, currentRestoreEntry.DataFile.Thumbprint);
                                EncounteredErrors = true;
                                return false;
                            }
                        }

                        restoreEntries[n] = null;
                        // For example, after n = 0 with 10 entries, the message shows 9 remaining.
                        message = string.Format(Resources.x_y_remaining, messageBase, restoreEntries.Count - n - 1);
                    }

                    // Termination is checked again because the loop may finish after a stop
                    // request arrives during the last file.
                    if (Terminated)
                    {
                        return false;
                    }

                    isDone = true;
                }
                finally
                {
                    // Runs on every exit path; isDone is true only when the whole loop completed
                    // without termination.
                    CreateRestoreTraceEvent(sentCount, isDone);
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the client index with dataKey, and writes it through a buffer, chunked LZ4
        /// compression, another buffer and Blowfish CBC encryption with the user key. While saving,
        /// it collects a RestoreEntry for each logical file entry.
        /// </summary>
        private RestoreEntries ExportIndexFileGen2(BackupInfo info, byte[] userKey, string indexPathIn, string indexPathOut)
        {
            IEnumerable<IndexMetaEntry> entries = Index.GetEntriesFromClientIndex(indexPathIn, dataKey, true, true, true, false, onProgress: ClientIndexProgress);
            StartClientIndexProgress(new[]
            {
                info
            }, false);

            var restoreEntries = new RestoreEntries(AccountDir, null, dataKey);
            using (WrapperStream exportStream = Storage.CreateFile(indexPathOut)
                                                        .EncryptWithBlowfishCBC(userKey)
                                                        .Buffer()
                                                        .Compress(false, CompressionFormat.ChunkedLz4)
                                                        .Buffer())
            {
                Index.SaveToClientStream(entries,
                                         3,
                                         exportStream,
                                         true,
                                         true,
                                         null,
                                         (metaEntry, _) =>
                                         {
                                             // Only logical file entries carry data to export;
                                             // other entry kinds are saved but not collected.
                                             if (metaEntry.Entry is LogicalFileEntry fileEntry)
                                             {
                                                 restoreEntries.Add(new RestoreEntry(fileEntry.Thumbprint));
                                             }

                                             // Returning true keeps every entry in the saved
                                             // index.
                                             return true;
                                         });
            }

            StopProgress();
            return restoreEntries;
        }

        /// <summary>
        /// A null drive info skips the check and counts as enough space. For example, 10 GB needed
        /// with 8 GB free logs an error and returns false.
        /// </summary>
        private bool EnoughDiskSpace(long totalSize)
        {
            SPDriveInfo driveInfo = Storage.GetDriveInfo(outputPath);
            if (driveInfo != null
                && totalSize > driveInfo.AvailableFreeSpace)
            {
                LogError(Resources.There_is_not_enough_free_space_on_x_to_create_a_snapshot_at_least_y_is_required,
                         outputPath,
                         Formatting.ToSizeStringTrimmed(totalSize));
                isTaskDone = false;
                EncounteredErrors = true;
                return false;
            }

            return true;
        }

        private void CreateRestoreTraceEvent(int filesSent, bool isDone)
        {
            // Elapsed time is floored at one second so the fallback rate never divides by zero.
            // For example, 500 MB after 0.2 s reports 500 MB/s.
            var secondsOfSending = Math.Max((DateTime.UtcNow - ProgressStartTime).TotalSeconds, 1);

            ISSEventManager eventManager = ssFactory.CreateEventManager();
            var eventArgs = new RestoreEventArgs
            {
                AccountGuid = AccountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                BytesSentPerSec = BytesPerSec == 0 ? (long)(dataPosition / secondsOfSending) : BytesPerSec,
                ClientAddress = $"Snapshot to {outputPath}",
                FilesSending = filesSent,
                RestoreType = 3,
                RestoreCompleted = isDone,
                SizeSending = dataPosition,
                Duration = DateTime.UtcNow - TaskStartTime
            };
            eventManager.QueueEvent(eventArgs);
        }
    }
}
