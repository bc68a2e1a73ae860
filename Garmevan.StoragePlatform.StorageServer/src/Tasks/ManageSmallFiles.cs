/*
 * Compacts an account's small file container. It reads the segments of the existing container,
 * copies still-referenced small segments into a new intermediate container, and writes oversized
 * or stub segments out as separate files. It can also pull eligible loose files into the new
 * container. Execute drives the run: GetReferencedSegments builds a VolumeId-sorted list that
 * GetInstanceEntry walks with a forward-only cursor kept in _lastReferencedIndex, so segments must
 * be matched in increasing offset order, and the scan pauses and releases the container stream
 * lock while a restore or backup is active. New offsets are applied to index entries only after
 * the intermediate container replaces the old one inside the index's critical section; imported
 * loose files are deleted after that.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    /// <summary>
    /// Background task for one account's data directory. Its counters and cursor are shared between
    /// Execute and the helper methods, and are reset at the start of each Execute run.
    /// </summary>
    public class ManageSmallFiles : BackgroundTask
    {
        /// <summary>
        /// Holds the number of export candidates while GetReferencedSegments logs them. It is then
        /// zeroed, and afterwards counts the segments actually written out as separate files during
        /// the scan.
        /// </summary>
        private int _exportCount;
        /// <summary>
        /// Counts container segments with a recognised version byte, purged ones included.
        /// GetReferencedSegments zeroes it.
        /// </summary>
        private int _foundCount;
        /// <summary>
        /// Starts as the number of loose entries that GetReferencedSegments judges importable.
        /// ImportFilesIntoContainer overwrites it with the count it actually queues, and a nonzero
        /// value is what triggers the import step.
        /// </summary>
        private int _importCount;
        /// <summary>
        /// Cursor into the VolumeId-sorted referenced list. GetInstanceEntry searches only after
        /// this index, so it must be set to -1 before the scan starts.
        /// </summary>
        private int _lastReferencedIndex;
        /// <summary>
        /// Size limit in bytes deciding what counts as a small file. It is read from the Threshold
        /// parameter, falling back to SmallFileThreshold.
        /// </summary>
        private long _threshold;
        /// <summary>
        /// Measures task run time. The wait helpers stop it while paused, so their 10-minute limit
        /// is measured against working time rather than waiting time.
        /// </summary>
        private Stopwatch _swTotalTime;

        /// <summary>
        /// Builds the task from its task file through the base constructor, then applies the
        /// task-specific setup.
        /// </summary>
        internal ManageSmallFiles(FileStream taskFile) : base(taskFile)
        {
            InitialiseManageSmallFiles();
        }

        /// <summary>
        /// Builds a task from explicit parameters. A null dictionary is replaced by an empty
        /// case-insensitive one so later GetValueOrDefault lookups still work, and Initialise runs
        /// before the task-specific setup.
        /// </summary>
        internal ManageSmallFiles(string guid, Dictionary<string, string> customParams)
        {
            taskParams = customParams ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Initialise(guid);
            InitialiseManageSmallFiles();
        }

        /// <summary>
        /// Shared setup for both constructors: sets the log colour and activity type, and passes
        /// ProhibitAllTasksExcept the list of activity types it leaves permitted alongside this
        /// task.
        /// </summary>
        private void InitialiseManageSmallFiles()
        {
            this.LogContext["color"] = Globals.BaseSettings.ManageSmallFilesColor;
            this.activityType = ActivityType.ManageSmallFiles;
            this.ProhibitAllTasksExcept(ActivityType.ManageSmallFiles, ActivityType.SendRetentionPointToGlobal, ActivityType.QuickSpaceCheck, ActivityType.Restore, ActivityType.BackupSQL, ActivityType.Backup, ActivityType.Conversion);
        }

        /// <summary>
        /// Returns the localised task name from the resources.
        /// </summary>
        public override string GetTaskDescription()
        {
            return Properties.Resources.Manage_Small_Files;
        }

        /// <summary>
        /// Permits running during a pending conversion only in the four listed stages; any other
        /// stage returns false.
        /// </summary>
        protected override bool AllowWhileConversionIsPending(ConversionStage conversionStage)
        {
            return conversionStage == ConversionStage.ExtendingPreAlloc || conversionStage == ConversionStage.UpdatingLocalIndex || conversionStage == ConversionStage.HandlingOldSnapshots || conversionStage == ConversionStage.ConvertingIndexesCleanup;
        }

        public override void Execute()
        {
            // Checked before base.Execute, so a pending backup ends the run with only a log entry
            // and a task message, and isTaskDone stays unset.
            if (this.BackupIsPending())
            {
                this.LogInfo(Properties.Resources.The_small_file_container_cannot_be_packed_while_a_backup_is_pending);
                this.TaskMessage = Properties.Resources.The_small_file_container_cannot_be_packed_while_a_backup_is_pending;
                return;
            }

            base.Execute();

            // Threshold is stored in a field because the helper methods read it; the other
            // parameters stay local. Sleep is a per-segment pause in milliseconds, and 0 means no
            // pause.
            this._threshold = this.taskParams.GetValueOrDefault("Threshold", SmallFileThreshold);
            var overspill = this.taskParams.GetValueOrDefault("Overspill", SSGlobals.Settings.SmallFileOverspill);
            var exportLargeFiles = this.taskParams.GetValueOrDefault("ExportLargeFiles", true);
            var importSmallFiles = this.taskParams.GetValueOrDefault("ImportSmallFiles", true);
            var deleteEmptyDirs = this.taskParams.GetValueOrDefault("DeleteEmptyDirs", false);
            var ignorePreAllocCheck = this.taskParams.GetValueOrDefault("IgnorePreAllocCheck", false);
            var truncateAtEndofContent = this.taskParams.GetValueOrDefault("TruncateAtEndofContent", false);
            var sleep = this.taskParams.GetValueOrDefault("Sleep", 0);

            // Counters are reset here because GetReferencedSegments adds to _importCount and
            // _exportCount rather than assigning them.
            var importFilesToSmallFileContainerFailed = false;
            this._importCount = 0;
            this._exportCount = 0;
            this._foundCount = 0;
            var purgeCount = 0;
            var movedCount = 0;

            this._swTotalTime = Stopwatch.StartNew();

            try
            {
                // The data index is disposed when this block ends, after the container swap and
                // the entry updates below.
                using (var dataIndex = this.GetValidDataIndex(nameof(ManageSmallFiles)))
                {
                    int newCount;
                    var allEntries = dataIndex.GetAllEntries();
                    // Entries not present on disk are dropped before sizing and matching, so they
                    // are neither kept in the new container nor imported.
                    allEntries.RemoveAll(entry => !entry.PresentOnDisk);

                    // Compute how much disk space the compacted small file container file will take up.
                    var minBytesIfCompacted = this.CalculateDiskSpace(allEntries, exportLargeFiles, importSmallFiles);

                    // If drive information is unavailable the value is null and the free-space
                    // check is skipped. Otherwise a shortfall stops the task with a warning stored
                    // in the Message parameter, before any file is touched.
                    var availableFreeSpace = Storage.GetDriveInfo(this.DataDir)?.AvailableFreeSpace;
                    if (availableFreeSpace != null && availableFreeSpace < minBytesIfCompacted)
                    {
                        var warn = "Not enough available disk space for ManageSmallFiles. " + minBytesIfCompacted.ToSizeString() + " required and " + availableFreeSpace.Value.ToSizeString() + " available.";
                        this.LogWarn(warn);
                        this.taskParams["Message"] = warn;
                        return;
                    }

                    // Also fills the export and import counters. The returned list is sorted by
                    // VolumeId for the forward-only matching in GetInstanceEntry, whose cursor is
                    // reset next.
                    var referencedSegments = this.GetReferencedSegments(allEntries, exportLargeFiles, importSmallFiles);
                    this._lastReferencedIndex = -1;

                    this.message = Properties.Resources.Packing_small_file_container;

                    // A leftover intermediate container from an earlier run is removed, so the new
                    // one starts empty under the same file name.
                    var containerPath = Path.Combine(this.DataDir, "SmallFiles.Packed.A5Files");
                    if (Storage.FileSystem.Exists(containerPath))
                    {
                        this.LogInfo("Deleting existing intermediate Small File Container");
                        containerPath.DeleteFile();
                    }

                    var sfc = dataIndex.SmallFileContainer;

                    var containerSize = sfc.GetSizeOnDisk();
                    // Skips packing when the saving is smaller than one pre-allocation chunk.
                    // Example: with a 64 MB chunk, a 500 MB container that would compact to 480 MB
                    // saves 20 MB, so the task ends marked done. A container already smaller than
                    // the compacted size is not skipped here, and IgnorePreAllocCheck bypasses the
                    // check entirely.
                    if (!ignorePreAllocCheck && containerSize >= minBytesIfCompacted && containerSize - minBytesIfCompacted < SSGlobals.Settings.PreAllocationChunkSizeMB * 1048576)
                    {
                        this.LogInfo("Small file packing would not save at least the pre-allocation chunk size ({0}). Skipping ManageSmallFiles.", (SSGlobals.Settings.PreAllocationChunkSizeMB * 1048576L).ToSizeString());
                        this.isTaskDone = true;
                        return;
                    }

                    // Store these during the packing operation and then update them all in one go. The reason for this is
                    // that the packing operation can take a long time, and restores that target files that have not yet
                    // been updated here will use the container if the instance entry shows them to be a small file. This
                    // causes the restore to calmly read container data and return failure errors saying the container
                    // signature is wrong.
                    var oldAndNewVolumeIds = new List<KeyValuePair<InstanceEntry, long>>(allEntries.Count);
                    var importedFilesToDelete = new List<string>(this._importCount);

                    // Move segments inside small file container
                    var smallFilesToExport = new List<byte[]>();
                    // Holds one segment's content. It starts at the larger of the threshold and 64
                    // KiB and is grown later for bigger segments, so the buffer returned in the
                    // finally block may differ from the one taken here.
                    var fileBuffer = BufferManager.TakeBuffer(Math.Max((int)this._threshold, 65536));
                    // The intermediate container is created in the data directory under the name
                    // deleted above, and is later swapped in by ReplaceContainerWithTargetFile.
                    using (var newSmallFileContainer = new SmallFileContainer(this.DataDir, FileAccess.ReadWrite, minBytesIfCompacted, "SmallFiles.Packed.A5Files"))
                    {
                        this.LogInfo(Properties.Resources.Packing_x_small_file_container_using_a_threshold_of_y,
                            containerSize.ToSizeString(), this._threshold.ToSizeStringTrimmed());

                        string accountSmallFileThreshold;
                        // This only logs that the account overrides the threshold. The value used
                        // for packing still comes from the task parameter or SmallFileThreshold.
                        if (this.accountSettings != null && this.accountSettings.TryGetValue("SmallFileThreshold", out accountSmallFileThreshold) && !string.IsNullOrEmpty(accountSmallFileThreshold))
                        {
                            this.LogInfo("Account is using a custom small file threshold; server threshold is {0}", SSGlobals.Settings.SmallFileThreshold.ToSizeString());
                        }

                        // The token is checked for each segment, and it lets the wait helpers stop
                        // early when the task is terminated.
                        var ct = this.CancellationTokenSource.Token;

                        // Read all the small file segments and copy them to a new small file container, or export them to file if selected to do so.
                        if (containerSize > 0)
                        {
                            // Progress is measured in bytes of container content. dataPosition is
                            // set to each segment's offset so that progress follows the scan.
                            var contentSize = sfc.GetContentSize();
                            this.StartProgress(contentSize, false, null, true);
                            foreach (var segment in sfc.ReadAllSmallFiles())
                            {
                                // Optional throttle between segments.
                                if (sleep > 0)
                                {
                                    Thread.Sleep(sleep);
                                }
                                
                                try
                                {
                                    // Both checks run before every segment. Each returns true only
                                    // after waiting out the other task, and each restores the
                                    // container read position when its wait ends normally.
                                    if (this.CheckIfRestoreIsRunning(sfc, ct))
                                    {
                                        this.LogDebug("Restore task has finished. Manage Small Files will now continue");
                                    }
                                    if (this.CheckIfBackupIsRunning(sfc, ct))
                                    {
                                        this.LogDebug("Backup task has finished. Manage Small Files will now continue");
                                        // The backup task may have run dedup and added small files to the container which ManageSmallFiles hasn't examined
                                        // during the entries prep at start of task, so we need to update allEntries and referencedSegments to account for it.
                                        allEntries = dataIndex.GetAllEntries();
                                        allEntries.RemoveAll(entry => !entry.PresentOnDisk);
                                        // GetReferencedSegments zeroes _foundCount and recounts
                                        // _exportCount, so the running totals are saved and put
                                        // back around the rebuild.
                                        var exportCountBeforeWait = this._exportCount;
                                        var foundCountBeforeWait = this._foundCount;
                                        this._exportCount = 0;
                                        referencedSegments = this.GetReferencedSegments(allEntries, exportLargeFiles, importSmallFiles);
                                        this._exportCount = exportCountBeforeWait;
                                        this._foundCount = foundCountBeforeWait;
                                    }
                                }
                                catch (TimeoutException e)
                                {
                                    // A wait that exceeds its limit ends the run here, without
                                    // setting isTaskDone and without replacing the container.
                                    this.LogInfo(e.Message);
                                    return;
                                }

                                // Wraps the segment's bytes without copying. The segment's
                                // VolumeId is its byte offset in the old container, which is the
                                // value index entries store.
                                var segmentStream = new MemoryStream(segment.DataBuffer, 0, (int)segment.DataLength, false, true);
                                var segmentStartPos = segment.VolumeId;
                                this.dataPosition = segmentStartPos;

                                try
                                {
                                    // A cancellation thrown here reaches the catch below, which
                                    // marks the intermediate container for deletion.
                                    ct.ThrowIfCancellationRequested();

                                    // Not verifying CRC on segments so avoid SegmentHeader.Peek
                                    var segmentVersion = segmentStream.ReadByte();
                                    // Only versions 0 and 1 are recognised. Higher versions are
                                    // skipped without being counted as found.
                                    if (segmentVersion > 1)
                                    {
                                        this.LogWarn("Skipping invalid segment with length {0} and version {1} at offset {2}", segmentStream.Length, segmentVersion, segmentStartPos);
                                        continue;
                                    }

                                    // The found count covers both live and purged segments.
                                    this._foundCount++;
                                    if (segmentVersion == 0) //Purged 
                                    {
                                        this.LogTrace("Skipping segment at offset {0} that has been marked for deletion", segmentStartPos);
                                        continue;
                                    }

                                    // Returns null when no sorted entry has this offset, meaning
                                    // nothing in the index still points at the segment. Such
                                    // segments are not copied and are counted as purged.
                                    var instanceEntry = GetInstanceEntry(referencedSegments, segmentStartPos);
                                    if (instanceEntry == null)
                                    {
                                        if (Logger.IsTraceEnabled)
                                        {
                                            // The header is read only for the trace message; the
                                            // loop then moves on, so the stream position no longer
                                            // matters.
                                            var unreferencedThumbprint = segmentStream.ReadBytes(SegmentHeaderFormat.Version1);
                                            var unreferencedLength = segmentStream.ReadInt64();
                                            this.LogTrace("Skipping segment {0} at offset {1} with size {2} that is no longer in data index", unreferencedThumbprint.GetBucketFileName(), segmentStartPos, unreferencedLength);
                                        }
                                        purgeCount++;
                                        continue;
                                    }

                                    // The header after the version byte holds thumbprint bytes of
                                    // the Version1 length, then a 64-bit content length. The
                                    // stream is left at the start of the content.
                                    var thumbprint = segmentStream.ReadBytes(SegmentHeaderFormat.Version1);
                                    var segmentLength = segmentStream.ReadInt64();

                                    // The declared content length must not exceed the bytes in the
                                    // segment. An oversized value throws and aborts the run
                                    // through the catch below.
                                    if (segmentStream.Length < segmentLength)
                                    {
                                        throw new InvalidDataException(string.Format(Properties.Resources.Invalid_segment_length_x, segmentStream.Length));
                                    }
                                    if (Logger.IsTraceEnabled)
                                    {
                                        this.LogTrace("Found {0} at offset {1} corresponding to index entry {2}", thumbprint.GetBucketFileName(), segmentStartPos, instanceEntry);
                                    }

                                    // The segment's stored thumbprint must match the entry's
                                    // file-name hash, either directly or after legacy conversion.
                                    // Otherwise CheckHashesMatch throws and the run aborts.
                                    var hashForFileName = instanceEntry.Thumbprint.GetHashForFileName();
                                    this.CheckHashesMatch(thumbprint, hashForFileName, instanceEntry, dataIndex, segmentStartPos);

                                    // Export uses the threshold plus overspill as its limit.
                                    // Example: a 64 KB threshold with 16 KB overspill exports an
                                    // 81 KB entry but keeps an 80 KB one.
                                    var exportFile = exportLargeFiles && instanceEntry.LocalSize > this._threshold + overspill;
                                    // Content up to MaxSmallFileSize is read fully into
                                    // fileBuffer, doubling the buffer until it fits. Larger
                                    // content is always exported and streamed instead.
                                    if (segmentLength <= SmallFileContainer.MaxSmallFileSize)
                                    {
                                        while (fileBuffer.Length < segmentLength)
                                        {
                                            BufferManager.TakeBuffer(ref fileBuffer, fileBuffer.Length * 2, false);
                                        }
                                        segmentStream.ReadBuffer(fileBuffer, 0, (int)segmentLength);
                                        // If the content's first eight bytes, read as an unsigned
                                        // 64-bit value, equal this fixed constant, the code treats
                                        // the segment as a stub file and exports it regardless of
                                        // size.
                                        if (ByteOrderConverter.ToUInt64(fileBuffer, 0) == 4698753346562562570UL)
                                        {
                                            this.LogInfo("Exporting stub file {0} at offset {1}", thumbprint.GetBucketFileName(), segmentStartPos);
                                            exportFile = true;
                                        }
                                    }
                                    else
                                    {
                                        exportFile = true;
                                    }

                                    long segmentWriteOffset;

                                    if (exportFile)
                                    {
                                        // Exported files go to the bucket path derived from the
                                        // thumbprint, the same place loose files are read from
                                        // during import.
                                        var path = Formatting.CombinePath(this.DataDir, thumbprint.GetBucketFileName());
                                        // For patch entries, any existing file at the path is
                                        // deleted before export, and the thumbprint is not queued
                                        // for the global export below.
                                        if (instanceEntry.IsPatch)
                                        {
                                            path.DeleteFile();
                                        }

                                        this.ExportFileFromContainer(path, segmentLength, segmentStartPos, fileBuffer, segmentStream, sfc.Stream);

                                        if (!instanceEntry.IsPatch)
                                        {
                                            smallFilesToExport.Add(thumbprint);
                                        }

                                        // -1 marks the entry as exported, so the update pass
                                        // clears IsSmallFile and VolumeId.
                                        segmentWriteOffset = -1;
                                        this._exportCount++;
                                    }
                                    else
                                    {
                                        // Copy the actual file (without preceding segment bytes) to the new small file container.
                                        segmentWriteOffset = newSmallFileContainer.AppendSmallFile(new MemoryStream(fileBuffer, 0, (int)segmentLength, false, true), thumbprint);

                                        movedCount++;
                                        this.LogTrace("Moved segment at offset {0} to offset {1} for file {2}", segmentStartPos, segmentWriteOffset, instanceEntry);
                                    }

                                    // Recorded for every kept or exported segment, but applied to
                                    // entries only after the container swap.
                                    oldAndNewVolumeIds.Add(new KeyValuePair<InstanceEntry, long>(instanceEntry, segmentWriteOffset));
                                    this.message = string.Format(
                                        Properties.Resources.Packing_small_file_container_found_x_files, this._foundCount.QuantStr(Properties.Resources.file));
                                    if (this._exportCount > 0)
                                    {
                                        this.message = string.Format(Properties.Resources.x_exported_y_files, 
                                            this.message, this._exportCount.QuantStr(Properties.Resources.file));
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any failure while handling a segment marks the intermediate
                                    // container for deletion and disposes it. After termination
                                    // the loop just stops; otherwise the exception propagates to
                                    // the outer catch, which queues an integrity check.
                                    this.LogDebug("Deleting intermediate Small File Container");
                                    Storage.FileSystem.DeleteOpenFileOnClose(newSmallFileContainer.Stream.GetHandleSafely(), newSmallFileContainer.Stream.Name);
                                    newSmallFileContainer.Dispose();
                                    if (this.Terminated)
                                    {
                                        break;
                                    }
                                    throw;
                                }
                            }

                            // A scan that stopped before the end of the content without
                            // termination is reported, but packing still goes on with what was
                            // read.
                            if (!this.Terminated && sfc.Stream.Position < contentSize)
                            {
                                this.LogDebug("Only {0} bytes of the {1}-byte small file container could be scanned", sfc.Stream.Position, contentSize);
                                this.LogWarn("Only {0} of the {1} small file container could be scanned",
                                    sfc.Stream.Position.ToSizeString(), contentSize.ToSizeString());
                            }
                        }

                        if (this.Terminated)
                        {
                            //The new SFC will automatically dispose itself if it is opened inside using
                            return;
                        }

                        // Copy eligible files into the new small file container.
                        if (this._importCount > 0)
                        {
                            // Runs only when GetReferencedSegments found importable entries. A
                            // false result means at least one file failed to import.
                            importFilesToSmallFileContainerFailed = !this.ImportFilesIntoContainer(allEntries, newSmallFileContainer, oldAndNewVolumeIds, importedFilesToDelete);
                        }

                        this.StopProgress();

                        // Flushed before the optional truncation and before the content and disk
                        // sizes are read.
                        newSmallFileContainer.Flush();
                        // Truncation happens when imports failed or TruncateAtEndofContent is set;
                        // otherwise the file keeps its current size on disk.
                        if (importFilesToSmallFileContainerFailed || truncateAtEndofContent)
                        {
                            //Truncate the file at the end of its content
                            newSmallFileContainer.Truncate(newSmallFileContainer.GetContentSize());
                        }         

                        // Counts segments kept plus files imported, excluding exported segments.
                        // The value becomes SmallFileCount and feeds the empty-directory size
                        // limit below.
                        newCount = importedFilesToDelete.Count + movedCount;
                        
                        var newLength = newSmallFileContainer.GetSizeOnDisk();
                        this.LogInfo(Properties.Resources.Small_file_container_now_contains_x_files_in_y,
                            newCount.QuantStr(Properties.Resources.file), newLength.ToSizeString());
                        this.LogTrace("Small file container is now {0} bytes in size", newLength);

                        // Passes the thumbprints of the non-patch segments exported during the
                        // scan.
                        this.QueueExportToGlobal(smallFilesToExport);
                    }

                    // Until the finally block, restores and backups are added to the prohibited
                    // list so none start during the swap. Any that are already running are waited
                    // out first.
                    this.ProhibitedConcurrentTasks.Add(ActivityType.Restore);
                    this.ProhibitedConcurrentTasks.Add(ActivityType.Backup);
                    this.ProhibitedConcurrentTasks.Add(ActivityType.BackupSQL);
                    
                    this.WaitForBackupToFinish();
                    this.WaitForRestoreToFinish();

                    // Verification is stopped before entering the critical section.
                    this.TerminateDataVerificationIfRunning();

                    // The container replacement and all VolumeId updates run inside one critical
                    // section of the data index, matching the deferral described above.
                    dataIndex.EnterCriticalSection(true);
                    try
                    {
                        this.LogDebug("Renaming intermediate Small File Container");
                        // Replaces the live container with the intermediate file at containerPath.
                        dataIndex.SmallFileContainer.ReplaceContainerWithTargetFile(containerPath);

                        this.LocalSettings.SmallFileCount = newCount;

                        this.message = "Updating references";
                        foreach (var pair in oldAndNewVolumeIds)
                        {
                            var entry = pair.Key;
                            var newId = pair.Value;

                            // Example: an entry exported with offset -1 ends with IsSmallFile
                            // false and VolumeId 0. An entry moved to offset 4096 ends with
                            // IsSmallFile true and VolumeId 4096.
                            if (newId < 0)
                            {
                                //Exported from the small file container, so it no longer references it
                                entry.IsSmallFile = false;
                                entry.VolumeId = 0;
                            }
                            else
                            {
                                //Entry is stored in the new small file container; update the offset
                                entry.IsSmallFile = true;
                                entry.VolumeId = newId;
                            }
                        }

                        this.message = Properties.Resources.Packing_completed;
                    }
                    finally
                    {
                        // Runs even if the swap throws. It leaves the critical section, returns
                        // the current buffer (possibly the enlarged one) and removes the extra
                        // prohibitions.
                        dataIndex.LeaveCriticalSection(true, this);

                        try
                        {
                            BufferManager.ReturnBuffer(fileBuffer);
                        }
                        catch (Exception e)
                        {
                            logger.Debug(e, "Could not return buffer to BufferManager");
                        }

                        this.ProhibitedConcurrentTasks.Remove(ActivityType.Restore);
                        this.ProhibitedConcurrentTasks.Remove(ActivityType.Backup);
                        this.ProhibitedConcurrentTasks.Remove(ActivityType.BackupSQL);
                    }

                    // Loose files are deleted only now, after the index refers to their copies in
                    // the new container.
                    if (importedFilesToDelete.Count > 0)
                    {
                        this.SetMessageAndLog("Deleting {0}", importedFilesToDelete.Count.QuantStr("imported file"));

                        this.StartProgress(importedFilesToDelete.Count, true, null, true);
                        foreach (var fileName in importedFilesToDelete)
                        {
                            Formatting.CombinePath(this.DataDir, fileName).DeleteFile();
                            this.AdvancePositionThreadSafe(1);
                        }
                        this.StopProgress();

                        this.message = Properties.Resources.Packing_completed;
                    }

                    // Example: 100,000 entries with 40,000 in the container leaves 60,000, under
                    // 65,536, so the task is queued by creating the
                    // Background.DeleteEmptyDirectories file in the account's TaskQueue folder.
                    if ((this._importCount > 0 || deleteEmptyDirs) && dataIndex.Count - newCount < 65536)
                    {
                        //Don't want to run the DeleteEmptyDirecories on large accounts because it will walk the entire disk looking for empty folders. We'll allow it on 64k entries or smaller
                        try
                        {
                            Storage.CreateFile(Formatting.CombinePaths(this.AccountDir, "TaskQueue", "Background.DeleteEmptyDirectories"));
                        }
                        catch (Exception e)
                        {
                            this.Log(LogLevel.Debug, e, "Unable to queue account task to delete empty directories");
                        }
                    }
                }

                // Marked done only after the swap and cleanup succeed. The early returns above,
                // except the pre-allocation skip, leave it unset.
                this.isTaskDone = true;

                if (this._importCount > 0)
                {
                    this.LogInfo(Properties.Resources.Imported_x_small_files + this._importCount.QuantStr(Properties.Resources.small_file));
                }
                if (this._exportCount > 0)
                {
                    this.LogInfo(Properties.Resources.Exported_x_large_files + this._exportCount.QuantStr(Properties.Resources.large_file));
                }
                if (purgeCount > 0)
                {
                    this.LogInfo(Properties.Resources.Purged_x_small_files, purgeCount.QuantStr(Properties.Resources.small_file));
                }
                this.LogDebug("Moved {0}", movedCount.QuantStr(Properties.Resources.small_file));

                // A failed import queues an integrity check with fixes enabled, in place of the
                // on-disk footprint calculation.
                if (importFilesToSmallFileContainerFailed)
                {
                    this.LogWarn("Could not import some files; queuing Quick Integrity Check with Fixes Enabled");
                    this.QueueIntegrityCheck(false, false, true, null, LogLevel.Error, "ManageSmallFiles: Could not import some files");
                }
                else
                {
                    //Queues calculate only if integrity check not queued.
                    this.QueueCalculateOnDiskFootprint();
                }
            }
            catch (OperationCanceledException)
            {
                /*Do Nothing*/
            }
            catch (Exception e)
            {
                // Any other failure queues an integrity check and records the exception.
                // Cancellation is ignored above and leaves isTaskDone unset.
                this.QueueIntegrityCheck(false, false, true, null, LogLevel.Error, "ManageSmallFiles: " + e.Message);
                this.EncounteredErrors = true;
                this.AmbientException = e;
            }
        }

        /// <summary>
        /// Returns true and waits for restore to finish if a restore is running.
        /// </summary>
        private bool CheckIfRestoreIsRunning(SmallFileContainer readContainer, CancellationToken cancellationToken)
        {
            // Only a running Restore activity for this account counts. Without one the method
            // returns false at once, so the usual path costs a single lookup.
            var isRestoreRunning = this.activityManager.GetAccountActivity(this.AccountGuid).Contains(ActivityType.Restore);

            // If no restore is running we can just return false.
            if (!isRestoreRunning)
            {
                return false;
            }

            this.SetMessageAndLog(Properties.Resources.Waiting_for_restore_to_finish_before_continuing_with_manage_small_files);

            // Make sure we don't time out if we've waited too long for the restore to finish.
            this._swTotalTime.Stop();
            // The total stopwatch is paused while waiting, so the limit compares time spent
            // waiting against the frozen working time.
            var swWaitTime = Stopwatch.StartNew();

            // Saved because the restore may move the shared stream while the lock is released.
            var currentContainerPos = readContainer.Stream.Position;

            // Monitor.Exit throws SynchronizationLockException unless this thread holds the lock
            // on the stream. This method must therefore be called only while the caller's read
            // holds that lock.
            try
            {
                // While the restore is busy, release the container to allow the restore to use it
                Monitor.Exit(readContainer.Stream);

                // Polls every 5 seconds. WaitOne returns early when the token is cancelled, and
                // ThrowIfCancellationRequested then leaves through the finally block.
                while (isRestoreRunning)
                {
                    this.LogTrace("Restore is busy. Manage Small Files is waiting for restore to complete before it can continue");

                    // Example: after 5 minutes of work, waiting stops with a TimeoutException once
                    // it passes 5 + 10 = 15 minutes.
                    if (swWaitTime.ElapsedMilliseconds > this._swTotalTime.ElapsedMilliseconds + TimeSpan.FromMinutes(10).TotalMilliseconds)
                    {
                        throw new TimeoutException("Manage Small Files has timed out waiting for the restore to complete");
                    }

                    // Task can terminate while waiting
                    cancellationToken.WaitHandle.WaitOne(5000);
                    cancellationToken.ThrowIfCancellationRequested();

                    isRestoreRunning = this.activityManager.GetAccountActivity(this.AccountGuid).Contains(ActivityType.Restore);
                }
            }
            finally
            {
                // Allow this task to continue accessing the container again, and restore data's current position.
                this.LogDebug("Locking the small file container again...");
                // The lock released above is taken again on every exit path, keeping the caller's
                // lock balanced. The read position is restored only when the wait ended normally,
                // not after a timeout or cancellation.
                Monitor.Enter(readContainer.Stream);

                if (!isRestoreRunning)
                {
                    //Wait confirmed restore has stopped: restore our read buffer position
                    this.LogTrace("Restore is done. Manage Small Files will resume reading at position {0} in the small file container", currentContainerPos);
                    readContainer.Stream.SeekExactly(currentContainerPos);
                }
            }
            this._swTotalTime.Start();

            return true;
        }

        /// <summary>
        /// Same wait pattern as CheckIfRestoreIsRunning, but for backups, and a pending backup also
        /// counts. A true result makes Execute rebuild its entry lists, since the backup may have
        /// changed the index.
        /// </summary>
        private bool CheckIfBackupIsRunning(SmallFileContainer readContainer, CancellationToken cancellationToken)
        {
            var isBackupRunning = this.BackupIsPending() || this.activityManager.GetAccountActivity(this.AccountGuid).Contains(ActivityType.Backup);

            // If no backup is running we can just return false.
            if (!isBackupRunning)
            {
                return false;
            }

            this.SetMessageAndLog(Properties.Resources.Waiting_for_backup_to_finish_before_continuing_with_manage_small_files);

            // Make sure we don't time out if we've waited too long for the backup to finish.
            this._swTotalTime.Stop();
            var swWaitTime = Stopwatch.StartNew();

            var currentContainerPos = readContainer.Stream.Position;

            try
            {
                // Verification and Shadowing are lifted from this task's prohibitions during the
                // wait and put back in the finally block.
                this.ProhibitedConcurrentTasks.Remove(ActivityType.Verification);
                this.ProhibitedConcurrentTasks.Remove(ActivityType.Shadowing);


                // While the backup is busy, release the container to allow the backup to use it
                Monitor.Exit(readContainer.Stream);

                while (isBackupRunning)
                {
                    this.LogTrace("Backup is busy. Manage Small Files is waiting for backup to complete before it can continue");

                    // Same limit as the restore wait: waiting may exceed the paused total run time
                    // by at most 10 minutes.
                    if (swWaitTime.ElapsedMilliseconds > this._swTotalTime.ElapsedMilliseconds + TimeSpan.FromMinutes(10).TotalMilliseconds)
                    {
                        throw new TimeoutException("Manage Small Files has timed out waiting for the backup to complete");
                    }

                    // Task can terminate while waiting
                    cancellationToken.WaitHandle.WaitOne(5000);
                    cancellationToken.ThrowIfCancellationRequested();

                    isBackupRunning = this.BackupIsPending() || this.activityManager.GetAccountActivity(this.AccountGuid).Contains(ActivityType.Backup);
                }
            }
            finally
            {
                this.ProhibitedConcurrentTasks.Add(ActivityType.Verification);
                this.ProhibitedConcurrentTasks.Add(ActivityType.Shadowing);
                // Allow this task to continue accessing the container again, and restore data's current position.
                this.LogDebug("Locking the small file container again...");
                Monitor.Enter(readContainer.Stream);

                if (!isBackupRunning)
                {
                    //Wait confirmed backup has stopped: restore our read buffer position
                    this.LogTrace("Backup is done. Manage Small Files will resume reading at position {0} in the small file container", currentContainerPos);
                    readContainer.Stream.SeekExactly(currentContainerPos);
                }
            }
            this._swTotalTime.Start();

            return true;
        }

        /// <summary>
        /// Waits until no restore is running for the account, or until this task is terminated.
        /// </summary>
        private void WaitForRestoreToFinish()
        {
            // Polls once a second and logs the wait only on the first pass. Cancellation wakes the
            // wait early, and the Terminated check then ends the loop.
            var waitHandle = this.CancellationTokenSource.Token.WaitHandle;

            var waitingLogged = false;
            while (!this.Terminated && this.activityManager.GetAccountActivity(this.AccountGuid).Contains(ActivityType.Restore))
            {
                if (!waitingLogged)
                {
                    this.SetMessageAndLog(Properties.Resources.Waiting_for_restore_to_finish_before_continuing_with_manage_small_files);
                    waitingLogged = true;
                }

                waitHandle.WaitOne(1000);
            }
        }

        /// <summary>
        /// Backup counterpart of WaitForRestoreToFinish. Unlike CheckIfBackupIsRunning, it ignores
        /// a pending backup and has no time limit.
        /// </summary>
        private void WaitForBackupToFinish()
        {
            var waitHandle = this.CancellationTokenSource.Token.WaitHandle;

            var waitingLogged = false;
            while (!this.Terminated && this.activityManager.GetAccountActivity(this.AccountGuid).Contains(ActivityType.Backup))
            {
                if (!waitingLogged)
                {
                    this.SetMessageAndLog(Properties.Resources.Waiting_for_backup_to_finish_before_continuing_with_manage_small_files);
                    waitingLogged = true;
                }

                waitHandle.WaitOne(1000);
            }
        }

        /// <summary>
        /// Computes the total disk space that will be taken to have all referenced small files condensed together in a small file container file.
        /// </summary>
        private long CalculateDiskSpace(IEnumerable<InstanceEntry> allEntries, bool exportLargeFiles, bool importSmallFiles)
        {
            // Reads Overspill again from the task parameters. _threshold must already be set
            // before this is called.
            var overspill = this.taskParams.GetValueOrDefault("Overspill", SSGlobals.Settings.SmallFileOverspill);
            // && binds tighter than ||, so an entry counts if it is a small file that will stay
            // (export off, or size within threshold plus overspill), or, with import on, any entry
            // sized from 1 byte to the threshold. Example: threshold 64 KB and overspill 16 KB
            // count a 70 KB small file and a 10 KB loose file, but not a 100 KB small file. The
            // metadata size is added once.
            return SmallFileContainer.GetMetaSize() +
                allEntries.Where(e => e.IsSmallFile && (!exportLargeFiles || e.LocalSize <= this._threshold + overspill) || (importSmallFiles && 0 < e.LocalSize && e.LocalSize <= this._threshold))
                .Sum(e => SmallFileContainer.CalculateSegmentSize(e));
        }

        /// <summary>
        /// Forward-only search of the VolumeId-sorted list, starting after _lastReferencedIndex and
        /// stopping at the first entry beyond the offset. Example: offsets [10, 50, 90] with cursor
        /// -1; offset 50 checks 10, matches 50 and moves the cursor to 1; offset 70 then sees 90
        /// and returns null. Segments must therefore arrive in increasing offset order.
        /// </summary>
        private InstanceEntry GetInstanceEntry(IReadOnlyList<InstanceEntry> referencedSegments, long segmentStartPos)
        {
            var found = false;
            int i;
            for (i = this._lastReferencedIndex + 1; i < referencedSegments.Count; i++)
            {
                var volId = referencedSegments[i].VolumeId;
                //Each entry find, we move us along the instance entries
                if (volId == segmentStartPos)
                {
                    found = true;
                    this._lastReferencedIndex = i;
                    break;
                }
                if (volId > segmentStartPos)
                {
                    break;
                }
            }

            // i can equal Count when the loop runs out, so the list is indexed only when a match
            // was found.
            return found == false ? null : referencedSegments[i];
        }

        /// <summary>
        /// Imports loose entries sized from 1 byte to the threshold, in file-name-hash order,
        /// appending each to writeContainer. Successful offsets go to newVolumeIds and file names
        /// to filesToDelete; the method returns false if any file failed.
        /// </summary>
        private bool ImportFilesIntoContainer(IEnumerable<InstanceEntry> allEntries, SmallFileContainer writeContainer, List<KeyValuePair<InstanceEntry, long>> newVolumeIds, List<string> filesToDelete)
        {
            var hadImportErrors = false;

            var entriesToImport = new List<InstanceEntry>(this._importCount);
            entriesToImport.AddRange(allEntries.Where(e => !e.IsSmallFile && 0 < e.LocalSize && e.LocalSize <= this._threshold));

            // The import count is replaced with the actual number of candidates, which the
            // progress reporting and messages use.
            this._importCount = entriesToImport.Count;
            this.message = Properties.Resources.Sorting_entries_for_optimal_disk_access_while_importing;
            this.StartProgress(this._importCount, true, Properties.Resources.file, true);
            // Sorting reports its progress through dataPosition.
            var entriesSorted = DataIndex.GetEntriesSortedByFileNameHash(entriesToImport, i => this.dataPosition = i);

            this.message = string.Format(Properties.Resources.Importing_x, this._importCount.QuantStr(Properties.Resources.file));
            this.LogInfo(this.message + Properties.Resources.into_small_file_container);
            this.StartProgress(this._importCount, true, Properties.Resources.file, true);

            // Background IO priority is used only when the setting is on. A null resource in a
            // using statement is allowed, and nothing is then disposed.
            using (SSGlobals.Settings.SmallFileContainerImportBackgroundIO ? Priority.StartBackgroundIO() : null)
            {
                try
                {
                    this.message = "Importing " + Formatting.QuantStr(this._importCount, Properties.Resources.file);
                    var sw = Stopwatch.StartNew();
                    var processedCount = 0;

                    foreach (KeyValuePair<byte[], InstanceEntry> pair in entriesSorted)
                    {
                        var volId = this.ImportFile(pair.Key, writeContainer, filesToDelete);

                        // -2 means skipped (too large, or a stub) and is not counted as processed;
                        // -1 means the import failed.
                        if (volId != -2)
                        {
                            if (volId == -1)
                            {
                                hadImportErrors = true;
                            }
                            else
                            {
                                newVolumeIds.Add(new KeyValuePair<InstanceEntry, long>(pair.Value, volId));
                            }
                            processedCount++;

                            // The progress message is refreshed at most every 500 ms.
                            if (sw.ElapsedMilliseconds >= 500)
                            {
                                sw.Restart();
                                this.message = "Importing " + Formatting.QuantStr(this._importCount, Properties.Resources.file) + "; " + (this._importCount - processedCount).ToString("N0") + Properties.Resources.remaining;
                            }
                        }
                    }
                }
                catch (OperationCanceledException e)
                {
                    // Cancellation stops the import early. The result then reflects only the
                    // failures seen so far, and files already imported stay in the lists.
                    this.LogException(LogLevel.Warn, Properties.Resources.Import_of_small_files_was_cancelled, e);
                }
            }

            return !hadImportErrors;
        }

        /// <summary>
        /// Returns the new offset in writeContainer, -2 when the file is skipped, or -1 when
        /// reading or appending throws. The file name is queued for deletion only after a
        /// successful append.
        /// </summary>
        private long ImportFile(byte[] hashForFileName, SmallFileContainer writeContainer, List<string> filesToDelete)
        {
            // Advances progress by one file per call, skipped files included.
            this.dataPosition++;

            long newId;
            var fileName = hashForFileName.GetBucketFileName();
            try
            {
                var path = Formatting.CombinePath(this.DataDir, fileName);

                int maxBytesRead;
                byte[] data;

                using (var readStream = Storage.ReadUncachedFile(path))
                {
                    var length = readStream.Length;
                    // Files over twice the threshold are skipped. With a 64 KB threshold, a 128 KB
                    // file is imported and a 129 KB one is not.
                    if (length > this._threshold * 2)
                    {
                        //We should avoid importing files 2xthreshold or larger, particularly files larger than 2GB.
                        this.LogInfo("Unable to import large file {0} with length {1}", fileName, length);
                        return -2L;
                    }

                    // The rented buffer may be longer than the file, so maxBytesRead bounds the
                    // stream below.
                    maxBytesRead = (int)length;
                    data = BufferManager.TakeBuffer(maxBytesRead);

                    readStream.ReadBuffer(data, 0, maxBytesRead);
                }

                // Uses the same stub constant as the scan in Execute; stub files are left as loose
                // files.
                if (ByteOrderConverter.ToUInt64(data, 0) == 4698753346562562570UL)
                {
                    this.LogTrace("File {0} is a stub file, will not import", fileName);
                    BufferManager.ReturnBuffer(data);

                    return -2L;
                }

                using (var segmentStream = new MemoryStream(data, 0, maxBytesRead, false, true))
                {
                    newId = writeContainer.AppendSmallFile(segmentStream, hashForFileName);
                }
                BufferManager.ReturnBuffer(data);

                this.LogTrace("Imported segment at offset {0} for file {1} with length {2}", newId, fileName, maxBytesRead);

                filesToDelete.Add(fileName);
            }
            catch (Exception e)
            {
                newId = -1L;
                this.LogException(LogLevel.Warn, string.Format(Properties.Resources.Could_not_import_x, fileName, e.Message), e);
            }

            return newId;
        }

        /// <summary>
        /// Writes a file at the specified path using the segment buffer contents read from the current position on segmentStream, with any remaining bytes
        /// copied from readStream.
        /// </summary>
        /// <param name="path">File path to export segment to</param>
        /// <param name="contentLength">Remaining bytes to be copied from segmentStream or readContainer</param>
        /// <param name="segmentStartPos">Segment start position used for logging</param>
        /// <param name="segmentBuffer">Buffer to use if caller has already read small enough number of contents into it</param>
        /// <param name="segmentStream">Stream that is positioned at the point to start copying content from. This may use segmentBuffer if small enough, without additional reads</param>
        /// <param name="readStream">Stream to read additional content from, will be small file container</param>
        private void ExportFileFromContainer(string path, long contentLength, long segmentStartPos, byte[] segmentBuffer, Stream segmentStream, Stream readStream)
        {
            this.LogTrace("Exporting {0}-byte segment at offset {1} to {2}", contentLength, segmentStartPos, path);

            // The file length is set before writing. Content up to MaxSmallFileSize was already
            // read into segmentBuffer by the caller and is written in one call. Larger content is
            // copied from segmentStream, with dataPosition updated from the container stream and
            // the callback returning false once the task is terminated.
            using (var newFile = Storage.CreateUncachedFile(path))
            {
                newFile.SetLength(contentLength);
                if (contentLength <= SmallFileContainer.MaxSmallFileSize)
                {
                    //We can take the small path
                    newFile.Write(segmentBuffer, 0, (int)contentLength);
                }
                else
                {
                    segmentStream.CopyTo(newFile, contentLength, (bytesCopied, bytesTotal) =>
                    {
                        this.dataPosition = readStream.Position;
                        return !this.Terminated;
                    });
                }
            }
        }

        /// <summary>
        /// Confirms the local index and segment hashes match using Thumbprint.GetHashForFileName.
        /// </summary>
        private void CheckHashesMatch(byte[] hashForFileName, byte[] dataIndexName, InstanceEntry instanceEntry, DataIndex dataIndex, long segmentStartPos)
        {
            // hashForFileName holds the thumbprint read from the segment and dataIndexName holds
            // the entry's file-name hash, as Execute passes them.
            var matchingHashes = dataIndexName.ContentsEquals(hashForFileName);
            if (!matchingHashes)
            {
                //Check if this is legacy vs current format
                var actualThumbprint = new Thumbprint(hashForFileName);
                // Conversion is tried only when exactly one side is in legacy format. A mismatch
                // between two hashes of the same format goes straight to the exception.
                if (actualThumbprint.IsLegacyFormat != instanceEntry.Thumbprint.IsLegacyFormat)
                {
                    //Format of thumbprint for this entry is different to the container, so convert and check
                    if (actualThumbprint.IsLegacyFormat)
                    {
                        //attempt to convert Actual to what is in the instanceRef ...
                        var cvtThumbprint = dataIndex.GetThumbprintFromLegacyThumbprint(actualThumbprint);
                        // The legacy side is the one converted through the data index before the
                        // comparison.
                        matchingHashes = dataIndexName.ContentsEquals(cvtThumbprint.GetHashForFileName());
                    }
                    //... or convert what is in the reference to the actual
                    else
                    {
                        //attempt to convert the instnaceRef to Actual ...
                        var cvtThumbprint = dataIndex.GetThumbprintFromLegacyThumbprint(instanceEntry.Thumbprint);
                        matchingHashes = cvtThumbprint.GetHashForFileName().ContentsEquals(hashForFileName);
                    }

                    if (matchingHashes && Logger.IsTraceEnabled)
                    {
                        this.LogTrace("File found at offset {0} ({1}) matches entry {2}", segmentStartPos, hashForFileName.GetBucketFileName(), instanceEntry);
                    }
                }

                if (!matchingHashes)
                {
                    throw new InvalidDataException(Properties.Resources.File_found_at_offset_x_does_not_match_expected_y.FormatWith(
                        segmentStartPos, hashForFileName.GetBucketFileName(), instanceEntry));
                }
            }
        }

        /// <summary>
        /// Gets the segments that are referenced by a file in the container, sorted in increasing order of volume ID,
        /// </summary>
        /// <returns>
        /// A list of entries for files with IsSmallFile = true and a VolumeID that is a valid index for the container. 
        /// This is a best-effort valid VolumeId as it may be terminated or have more items added by the backup before returning
        /// </returns>
        private List<InstanceEntry> GetReferencedSegments(List<InstanceEntry> allEntries, bool exportLargeFiles, bool importSmallFiles)
        {
            // A single pass over the entries counts small files and tallies export and import
            // candidates. Export candidates here use the bare threshold without overspill, and
            // import candidates are loose entries up to the threshold.
            this.message = Properties.Resources.Determining_which_small_files_are_referenced_within_the_container;
            var count = 0;
            foreach (var entry in allEntries)
            {
                if (entry.IsSmallFile)
                {
                    count++;
                    if (exportLargeFiles && entry.LocalSize > this._threshold)
                    {
                        this._exportCount++;
                    }
                }
                else
                {
                    if (importSmallFiles && entry.LocalSize <= this._threshold)
                    {
                        Logger.Trace("Found file to import into small file container: {0}", entry);
                        this._importCount++;
                    }
                }
            }

            // The export tally is only logged, then zeroed so that _exportCount can count real
            // exports during the scan. _importCount keeps its value.
            if (this._exportCount > 0)
            {
                this.LogInfo(Properties.Resources.x_large_files_will_be_exported, this._exportCount.QuantStr(Properties.Resources.large_file));
                this._exportCount = 0;
            }

            // Enumerate referenced segments.
            this._foundCount = 0;
            // _foundCount is zeroed as well. The list capacity comes from the small-file count.
            var referencedSegments = new List<InstanceEntry>(count);
            referencedSegments.AddRange(allEntries.Where(entry => entry.IsSmallFile));
            // Ascending VolumeId order is required by the forward-only cursor in GetInstanceEntry.
            referencedSegments.Sort((e1, e2) => e1.VolumeId.CompareTo(e2.VolumeId));

            return referencedSegments;
        }
    }
}
