/*
 * Turns a backup that has finished uploading into a live backup in the account's Backups folder,
 * and records its data references and statistics. Execute first checks the temp folder under
 * Temp/Backups, the data key, the layout file and the mount table, and returns early if any is
 * missing. For each mount it then reads the client index, writes directory offsets into a node
 * file and adds or checks references in the data index. It renames the files to mark progress,
 * moves the folder into Backups and commits the pending references. Last, it queues a backup
 * event, saves local settings and queues the follow-up tasks: cleanup, integrity check, rollup,
 * footprint and malware scan. The orphan-files flag in LocalSettings is set and saved before any
 * reference work, and is cleared only once the event has been queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Microsoft.ApplicationInsights;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
    /// <summary>
    /// Background task that finalises one backup, chosen by account and backup date, from the files
    /// received in the account's temp backup folder.
    /// </summary>
    public class BackupFinalise : BackgroundTaskGen3
    {
        /// <summary>
        /// Timestamp that names the backup. It sets the temp folder name, and it is the cutoff for
        /// old sessions and stale temp folders.
        /// </summary>
        private DateTime backupDate;
        /// <summary>
        /// Temp folder AccountDir/Temp/Backups/&lt;backupDate file name&gt; that holds the received
        /// layout, index and data files until they are moved into Backups.
        /// </summary>
        private string recvDir;

        /// <summary>
        /// Rebuilds the task from a queued task file, reading the AccountGuid and BackupDate
        /// parameters, which must be present and parseable.
        /// </summary>
        internal BackupFinalise(FileStream taskFile) : base(taskFile)
        {
            accountGuid = taskParams["AccountGuid"];
            backupDate = taskParams["BackupDate"].ToDateTime();
            InitialiseFinalize();
        }

        /// <summary>
        /// Creates the task directly for an account and backup date, with no task file.
        /// </summary>
        public BackupFinalise(Guid accountGuid, DateTime backupDate)
        {
            this.accountGuid = accountGuid.ToString();
            this.backupDate = backupDate;
            InitialiseFinalize();
        }

        /// <summary>
        /// Setup shared by both constructors. It must run after accountGuid and backupDate are
        /// assigned, because recvDir and the account paths are built from them.
        /// </summary>
        private void InitialiseFinalize()
        {
            // Suppresses the done message until Execute gets past its start, where it is turned
            // back on.
            this.SkipDoneMessage = true;
            this.LogContext["color"] = Globals.BaseSettings.BackupColor;
            activityType = ActivityType.BackupFinalise;
            Initialise(accountGuid);

            // For example, a backup date yields a folder such as AccountDir/Temp/Backups/<date as
            // file name>, and the same folder name is later parsed back into a date when stale
            // folders are checked.
            recvDir = Formatting.CombinePaths(AccountDir, "Temp", "Backups", backupDate.ToFileName());
            BackupDir = Formatting.CombinePath(AccountDir, "Backups");
        }


        public override string GetTaskDescription()
        {
            return Properties.Resources.Backup_Finalisation;
        }

        /// <summary>
        /// The capacity check is turned off for this task, which works mainly by renaming and
        /// moving files that are already on disk.
        /// </summary>
        protected override bool ShouldVerifyDiskCapacity()
        {
            return false;
        }

        /// <summary>
        /// Runs the finalisation. Most early exits set isTaskDone true with EncounteredErrors; the
        /// missing-key exit leaves isTaskDone false instead. Inside the data-index block, a
        /// TaskConflictException is logged and swallowed, and any other exception is logged at
        /// Error and rethrown.
        /// </summary>
        public override void Execute()
        {
            base.Execute();
            LogInfo("Finalising backup {0}", backupDate.ToFileName());
            // From here on, the done message is logged again until the success log near the end
            // turns it off.
            SkipDoneMessage = false; //now we want to the done message to be logged

            if (!Directory.Exists(recvDir))
            {
                LogWarn("Backup temp folder {0} does not exist", recvDir);
                isTaskDone = true;
                EncounteredErrors = true;
                return;
            }

            // Unlike the other early exits, this one leaves isTaskDone false and only sets a
            // TaskMessage, so the task is not marked finished.
            if (dataKey == null)
            {
                LogWarn("Unable to perform the backup finalisation for backup {0} without an encryption key", backupDate);
                this.TaskMessage = "Encryption key not available.";
                isTaskDone = false;
                return;
            }

            // The info object for this backup is built from the temp folder entry. Its FileName
            // sets both the layout file name and the final folder name under Backups.
            var backupInfo = new BackupInfo(recvDir.GetEntry(), true);
            var layoutFile = Formatting.CombinePath(recvDir, backupInfo.FileName + ".layout");

            if (!File.Exists(layoutFile))
            {
                LogWarn("Backup layout file {0} does not exist", layoutFile);
                isTaskDone = true;
                EncounteredErrors = true;
                return;
            }

            LogDebug("Loading layout file {0}", layoutFile);

            // The layout is opened with the account's data key, which is the only key passed, so
            // the key check above must come first.
            var backupLayout = new Garmevan.StoragePlatform.Indexing.Gen3.BackupLayout(layoutFile, new[] { dataKey });
            var newTotalSize = backupLayout.TotalSize;

            // Going over the hard limit is only logged here; the finalisation still goes on.
            if (newTotalSize > accountSettings.HardLimit)
            {
                LogInfo("Account over limit: {0} on a {1} account", newTotalSize.ToSizeString(), accountSettings.HardLimit.ToSizeString());
            }

            //get the total size of the index files
            var indexesSize = 0L;
            // One index id per mount table entry. An empty list ends the task with errors before
            // any settings are changed.
            var mountPointIds = backupLayout.MountTable.Select(mountEntry => mountEntry.IndexId).ToList();

            if(mountPointIds.Count == 0)
            {
                LogWarn("Backup not completed in {0}; no mount points found", recvDir);
                EncounteredErrors = true;
                isTaskDone = true;
                return;
            }
            
            // Marked and saved before any references are touched, so an interrupted run leaves the
            // flag set. It is cleared only after the backup event has been queued.
            this.LocalSettings.OrphanFilesMayBePresent = true;
            SaveLocalSettings();

            // Waits on the configured cap of concurrent finalisations. If the task is terminated
            // while waiting, it returns without finishing.
            ThrottleConcurrentTasks(SSGlobals.Settings.MaxConcurrentBackupFinalize);
            if (Terminated)
            {
                return;
            }

            // Adds up one index file size per mount to size the progress bar. If no .index, .ToAdd
            // or .Added file name contains the mount id, First throws, and that is reported as
            // FileNotFoundException for the mount.
            foreach (var mountPointId in mountPointIds)
            {
                var clientIndexFiles = Directory.GetFiles(recvDir).Select(file => file.GetFileInformation())
                    .Where(file => file.Name.Contains(mountPointId.ToString()) && (file.ExtensionIs(".index") || file.ExtensionIs(".ToAdd") || file.ExtensionIs(".Added")));
                try
                {
                    indexesSize += clientIndexFiles.First().Size;
                }
                catch (Exception)
                {
                    throw new FileNotFoundException($"No index file found for mount point {mountPointId} in {recvDir} ");
                }
            }

            // The data index is disposed when this block ends, whether or not it fails, and all
            // reference changes below go through it.
            using (var dataIndex = GetValidDataIndex("BackupFinalise"))
            {
                try
                {
                    // Starts out as the index's loaded-dirty state and is also set to true when an
                    // expected data entry is missing. A true value skips orphan deletion and
                    // saving, and queues a fixing integrity check instead.
                    var dataIndexWasLoadedDirty = dataIndex.WasLoadedDirty;
                    int missingCountTotal = 0, newCount = 0, unchangedCount = 0, dirCount = 0, linkCount = 0, embeddedCount = 0, hashlessCount = 0;
                    long newSize = 0, patchSize = 0, protectedDupSize = 0, unchangedSize = 0, prePatchDupSize = 0, embeddedSize = 0, hashlessSize = 0;

                    message = $"Adding references for {Formatting.QuantStr(mountPointIds.Count, "mount point")}" +
                        $" ({indexesSize.ToSizeStringTrimmed()})";
                    StartProgress(indexesSize);

                    // A layout without a backup type is treated as INCREMENTAL, so only FULL
                    // backups add reference counts for physical files.
                    var backupType = backupLayout.BackupLayoutDetail.GetBackupType() ?? BackupType.INCREMENTAL;

                    //Remove any pending refs from an incomplete finalisation/backup
                    if (backupType == BackupType.FULL)
                    {
                        // The presence of any .Added file shows that an earlier run already
                        // processed at least one mount, so pending references are cleared only
                        // when no mount has yet been processed.
                        if (!Directory.GetFiles(recvDir).Select(file => file.GetFileInformation()).Any(file => file.ExtensionIs(".Added")))
                        {
                            dataIndex.ClearPendingReferences(); //Only clean on the first attempt to process file additions
                        }
                    }

                    foreach (var mountPointId in mountPointIds)
                    {
                        var nowMissingCount = 0;

                        // The per-mount client index awaiting processing is named <mount
                        // id>.index.ToAdd. When GetEntry gives null for it, the mount is skipped,
                        // which lets a rerun pass over mounts whose file was already renamed to
                        // .Added.
                        var toAddFile = Formatting.CombinePath(recvDir, mountPointId.ToString() + ".index.ToAdd");
                        var logicalFileInfo = toAddFile.GetEntry();
                        if(logicalFileInfo != null)
                        {
                            // The sizes of the .ToAdd index files are summed and later reported in
                            // the event as IndexFileComp.
                            protectedDupSize += logicalFileInfo.Size;
                            var indexEntries = Index.GetEntriesFromClientIndex(toAddFile, backupLayout,
                                true, true, false, false, 
                                onProgress: ClientIndexProgress);

                            // Write Node file based on the entries above
                            using (var nodeFileStream = Index.CreateNodeIndexFile(recvDir, mountPointId))
                            {
                                foreach (var metaEntry in indexEntries)
                                {
                                    // First-up, Write the node index info into the end of the nodes file
                                    var entry = metaEntry.Entry;

                                    // Only directory entries write into the node file. A directory
                                    // meta entry whose Entry is not a DirectoryEntry is skipped
                                    // completely, including the counts in the switch below.
                                    if (metaEntry.EntryType == MetaEntryType.Directory)
                                    {
                                        // Write the directory offset into the nodes file

                                        // Seek
                                        if (!(entry is DirectoryEntry directoryEntry))
                                        {
                                            continue;
                                        }

                                        // Each node owns an 8-byte slot after a 28-byte prefix, so
                                        // for NodeIndex 3 the offset is 16 + 12 + 3 * 8 = 52, and
                                        // the entry's start offset is written there as an Int64.
                                        nodeFileStream.Seek(16 + 12 + directoryEntry.NodeIndex * 8, SeekOrigin.Begin);
                                        nodeFileStream.WriteInt64(metaEntry.StartOffset);
                                        LogTrace("NodeIndex {0} offset {1}", directoryEntry.NodeIndex, metaEntry.StartOffset);
                                    }
                                    
                                    switch (entry?.EntryType)
                                    {
                                        case IndexEntryType.PhysicalFile:
                                            var physicalFileEntry = (PhysicalFileEntry)entry;
                                            // FULL backups add one reference to the thumbprint
                                            // without creating a new entry. Other backup types
                                            // only look the entry up, so no counts change. A null
                                            // result means the data is not in the index.
                                            var validRoot = backupType == BackupType.FULL ? dataIndex.AddReference(physicalFileEntry.Thumbprint, 1, -1, 0, Thumbprint.Empty, mustExist: false, allowCreate: false, pendingReference: false) : dataIndex.GetEntry(physicalFileEntry.Thumbprint);
                                            if (validRoot != null)
                                            {
                                                newCount++;
                                                newSize += validRoot.Thumbprint.Size;
                                                // The stored local size of each entry found is added
                                                // up and passed to AdjustRunningTotals after the
                                                // commit.
                                                prePatchDupSize += validRoot.LocalSize;
                                                if (validRoot.IsPatch)
                                                {
                                                    patchSize += validRoot.PrePatchThumbprint.Size;
                                                }
                                            }
                                            else
                                            {
                                                LogTrace("Changed file is missing: {0}", physicalFileEntry);
                                                nowMissingCount++;
                                                // A missing entry marks the index out of date only
                                                // when the client reported the file as Changed;
                                                // other missing entries are only counted.
                                                if (physicalFileEntry.State == IndexEntryState.Changed)
                                                {
                                                    dataIndexWasLoadedDirty = true;
                                                }
                                            }
                                            break;
                                        case IndexEntryType.SisFile:
                                            var unchangedFileEntry = (UnchangedFileEntry)entry;
                                            // Unchanged files add a reference through the
                                            // unchanged path, whatever the backup type. A null
                                            // result means the data is missing, and with state
                                            // Unchanged that marks the index out of date.
                                            var validLeaf = dataIndex.AddUnchangedReference(unchangedFileEntry.Thumbprint);
                                            if (validLeaf != null)
                                            {
                                                unchangedCount++;
                                                unchangedSize += unchangedFileEntry.Size;
                                            }
                                            else
                                            {
                                                LogTrace("Unchanged file is missing: {0}", unchangedFileEntry);
                                                nowMissingCount++;
                                                if (unchangedFileEntry.State == IndexEntryState.Unchanged)
                                                {
                                                    dataIndexWasLoadedDirty = true;
                                                }
                                            }
                                            break;
                                        case IndexEntryType.Directory:
                                            dirCount++;
                                            break;
                                        case IndexEntryType.Link:
                                            linkCount++;
                                            break;
                                        case IndexEntryType.EmbeddedPhys:
                                            var untransferredFileEntry = (EmbeddedFileEntry)entry;
                                            embeddedCount++;
                                            embeddedSize += untransferredFileEntry.Size;
                                            break;
                                        case IndexEntryType.HashlessPhys:
                                            var hashlessFileEntry = (HashlessFileEntry)entry;
                                            hashlessCount++;
                                            // Hashless files are sized by their scanned size,
                                            // because they carry no thumbprint.
                                            hashlessSize += hashlessFileEntry.ScannedSize;
                                            break;
                                        // Entries with no Entry object are passed over without
                                        // being counted.
                                        case null:
                                            break;
                                        default:
                                            // An entry type not listed above ends the task through
                                            // the general catch, which logs it and rethrows.
                                            throw new ArgumentOutOfRangeException();
                                    }
                                }
                            }
                            // rename the .index.ToAdd file to .Added to indicate it has passed this stage
                            var addedFile = Path.ChangeExtension(toAddFile, ".Added");
                            // Marks this mount as processed. For example, <id>.index.ToAdd becomes
                            // <id>.index.Added, so a restarted run skips it and does not add its
                            // references twice.
                            toAddFile.MoveFile(addedFile);

                            missingCountTotal += nowMissingCount;
                            // The missing count is stored per mount, and only for mounts processed
                            // in this run.
                            backupInfo.SetMissingEntryCount(mountPointId, nowMissingCount);
                        }
                    }
                    StopProgress();

                    // An empty data index is marked dirty, so the SaveToFileIfDirty call below
                    // still writes it.
                    if (dataIndex.Count == 0)
                    {
                        dataIndex.IsDirty = true;
                    }

                    //Statistics

                    int totalFileCountInBackup = 0;
                    long totalSizeOfAllCountedFilesInBackup = 0;

                    int changedFileCount = 0, addedFileCount = 0;
                    long totalChangedSize = 0, totalAddedSize=0, transferSize = 0, totalChangedSentSize = 0;
                    // Selected totals come from the layout detail's params when it has them.
                    // Otherwise they are summed per mount over six categories: changed, missing,
                    // unchanged, added, meta-changed and error.
                    if (!backupLayout.Detail.IsNullOrEmpty() && backupLayout.Detail.Contains("\"params\"") && backupLayout.BackupLayoutDetail.ParamsDictionary != null)
                    {
                        var stats = backupLayout.BackupLayoutDetail.ParamsDictionary;
                        totalSizeOfAllCountedFilesInBackup = stats.GetValueOrDefault("totalSelectedSize", 0L);
                        totalFileCountInBackup = stats.GetValueOrDefault("totalSelectedCount", 0);
                    }
                    else
                    {
                        foreach (var mountEntry in backupLayout.MountTable)
                        {
                            var stats = mountEntry.Statistics;
                            totalSizeOfAllCountedFilesInBackup += stats.GetValueOrDefault("totalChangedSize", 0L) +
                                                                  stats.GetValueOrDefault("totalMissingSize", 0L) +
                                                                  stats.GetValueOrDefault("totalUnchangedSize", 0L) +
                                                                  stats.GetValueOrDefault("totalAddedSize", 0L) +
                                                                  stats.GetValueOrDefault("totalMetaChangedSize", 0L) +
                                                                  stats.GetValueOrDefault("totalErrorSize", 0L);

                            totalFileCountInBackup += stats.GetValueOrDefault("changedItemCount", 0) +
                                                      stats.GetValueOrDefault("missingItemCount", 0) +
                                                      stats.GetValueOrDefault("unchangedItemCount", 0) +
                                                      stats.GetValueOrDefault("addedItemCount", 0) +
                                                      stats.GetValueOrDefault("metaChangedItemCount", 0) +
                                                      stats.GetValueOrDefault("itemErrorCount", 0);

                        }
                    }

                    // These added, changed and transfer totals are always summed from the
                    // per-mount statistics, whichever source the selected totals came from.
                    foreach (var mountEntry in backupLayout.MountTable)
                    {
                        var stats = mountEntry.Statistics;
                        addedFileCount += stats.GetValueOrDefault("addedItemCount", 0);
                        changedFileCount += stats.GetValueOrDefault("changedItemCount", 0);
                        totalChangedSize += stats.GetValueOrDefault("totalChangedSize", 0L);
                        totalAddedSize += stats.GetValueOrDefault("totalAddedSize", 0L);
                        transferSize += stats.GetValueOrDefault("transferSize", 0L);
                        totalChangedSentSize += stats.GetValueOrDefault("totalChangedSentSize", 0L);
                    }

                    LogDebug($"Selected files: {totalFileCountInBackup:N0} ({totalSizeOfAllCountedFilesInBackup.ToSizeStringTrimmed()})");
                    LogDebug($"Processed files: {newCount:N0} ({newSize.ToSizeStringTrimmed()})");
                    if (unchangedCount > 0)
                    {
                        LogDebug($"Unchanged files: {unchangedCount:N0} ({unchangedSize.ToSizeStringTrimmed()})");
                    }
                    LogDebug($"Embedded files: {embeddedCount:N0} ({embeddedSize.ToSizeStringTrimmed()})");
                    if (hashlessCount > 0)
                    {
                        LogDebug($"Hashless files: {hashlessCount:N0} ({hashlessSize.ToSizeStringTrimmed()})");
                    }
                    LogDebug($"Directories: {dirCount:N0}");
                    LogDebug($"Links: {linkCount:N0}");
                    if (missingCountTotal > 0)
                    {
                        LogWarn($"Missing files: {missingCountTotal:N0}");
                    }

                    //finished adding files
                    backupInfo.IsOnline = true;

                    //rename the files in the recvDir to remove the .Added
                    LogDebug("Making index files live");
                    // Strips the trailing .Added, so <id>.index.Added becomes <id>.index, the name
                    // used by a live backup.
                    var addedFileList = Directory.GetFiles(recvDir, "*.Added")
                        .Select(file => file.GetFileInformation());
                    
                    foreach (var file in addedFileList)
                    {
                        file.FullPath.MoveFile(Path.ChangeExtension(file.FullPath, null));
                    }

                    // Any .ToAdd file whose name without its last extension is not a mount id from
                    // the layout is renamed with the extension orphan and is not processed.
                    var orphanIndexes = Directory.GetFiles(recvDir, "*.ToAdd")
                        .Select(file => file.GetFileInformation()).Where(file => !mountPointIds.Exists(m => m.ToString().Equals(Path.GetFileNameWithoutExtension(file.Name))))
                        .Select(index => index.FullPath);
                    foreach (var orphanFile in orphanIndexes)
                    {
                        LogWarn($"Found an orphan index file: {orphanFile}");
                        orphanFile.MoveFile(Path.ChangeExtension(orphanFile, "orphan"));
                    }

                    backupInfo.IsFinalizePending = false;

                    //Move any index/data files that need to be linked to SIS BEFORE the backup is visible
                    var toLink = Directory.GetFiles(recvDir, "*." + AccountTask.LinkToSis);
                    foreach (var file in toLink)
                    {
                        // Each file is moved under its own name into the account's TaskQueue
                        // folder.
                        file.MoveFile(Formatting.CombinePaths(AccountDir, "TaskQueue", Path.GetFileName(file)));
                    }

                    //move the backup from the Temp folder to the Backups folder, making it live
                    var backupsDir = Formatting.CombinePath(AccountDir, "Backups");
                    Directory.CreateDirectory(backupsDir);

                    // The live backup folder is named after the backup info's FileName, under
                    // AccountDir/Backups.
                    var backupFile = Formatting.CombinePath(backupsDir, backupInfo.FileName);
                    // Pending references are committed only after this move succeeds. If the move
                    // throws, the general catch rethrows before the commit.
                    MoveDirectoryWithRetries(recvDir, backupFile);

                    dataIndex.CommitPendingReferences();
                    // Adds this backup's processed count, size and local size to the index's
                    // running totals.
                    dataIndex.AdjustRunningTotals(newCount, newSize, prePatchDupSize);

                    // An out-of-date index is not trusted for orphan deletion and is not saved.
                    // The integrity check queued below deals with it.
                    if (!dataIndexWasLoadedDirty)
                    {
                        DeleteOrphanFiles(dataIndex);

                        dataIndex.SaveToFileIfDirty(this);
                    }

                    //all done - send the finalize event
                    var backupEvent = new BackupEventArgs
                    {
                        AccountGuid = accountGuid,
                        BackupTime = backupDate,
                        BackupType = (int) backupType
                    };
                    // Fills the event's index-wide statistics first, and the lines below then set
                    // the per-backup figures.
                    FillEventStats(dataIndex, backupEvent);
                    // For example, 10 new, 5 unchanged and 2 embedded files report a protected
                    // count of 17. Directories are reported on their own and links are left out.
                    backupEvent.ProtectedCountLB = newCount + unchangedCount + embeddedCount;
                    backupEvent.ProtectedFolderCountLB = dirCount;
                    backupEvent.ProtectedSizeLB = newSize + unchangedSize + embeddedSize;
                    backupEvent.SelectedSize = totalSizeOfAllCountedFilesInBackup;
                    backupEvent.SelectedCount = totalFileCountInBackup;
                    backupEvent.NewFileCountLB = addedFileCount;
                    backupEvent.PatchFileCountLB = changedFileCount;
                    backupEvent.PatchSizeLB = 0;
                    backupEvent.PatchBaseSizeLB = patchSize;
                    backupEvent.PatchNewSizeLB = totalChangedSize;
                    backupEvent.PatchCompSizeLB = totalChangedSentSize;
                    backupEvent.NewFileSizeCompLB = 0;  
                    backupEvent.NewFileSizeUncLB = totalAddedSize;
                    backupEvent.IndexFileComp = protectedDupSize;  // must total size of all indexes
                    backupEvent.TotReceivedSizeCompLB = transferSize;

                    //capture the Keys

                    if (dataKey != null && SSGlobals.DataKeyCache.TryGetValue(AccountGuid.ToSHA1Hash().ToHex()
                        , out var userKey) && userKey != null)
                    {
                        try
                        {
                            // The IV is the SHA-256 hash of the UTF-8 sortable ("s") form of
                            // BackupTime, which the event also carries. Both keys are encrypted
                            // with AES-CBC using it and then Base64 encoded.
                            var iv = backupEvent.BackupTime.ToString("s").ToUtf8().ToSHA256Hash();
                            backupEvent.DataKey = dataKey.EncryptWithAesCBC(iv).ToBase64();
                            backupEvent.UserKey = userKey.EncryptWithAesCBC(iv).ToBase64();
                        }
                        catch (Exception e)
                        {
                            // A failure here is logged at Debug only, and the event is still
                            // queued without keys.
                            LogException(LogLevel.Debug, string.Format(Properties.Resources.Exception_while_saving_keys_to_event_x, e.Message), e);
                        }
                    }

                    if (SSGlobals.Settings.QueueBackupAnalysisInAccount)
                    {
                        // give the backup event a reference to a related backup analysis event if there is one
                        var backupAnalysisEventName = backupEvent.BackupTime.ToString("yyMMddHHmmssffffff") + accountGuid + "." +
                            typeof(BackupAnalysisEventArgs).FullName;

                        var backupAnalysisPath = Formatting.CombinePaths(AccountDir, "TaskQueue", backupAnalysisEventName);
                        int tryCounter = 0;
                        // Loops while the analysis file exists. Each IOException retries after 100
                        // ms, up to 5 failed opens. Any other error is logged and ends the
                        // attempt, and the event is then queued without the analysis.
                        while (backupAnalysisPath.FileExists())
                        {
                            try
                            {
                                // The file is opened exclusively with DeleteOnClose, so reading it
                                // into the event also removes it from the task queue.
                                using (var backupAnalysisFile = backupAnalysisPath.OpenFile(FileMode.Open, FileAccess.Read,
                                    FileShare.None, FileOptions.DeleteOnClose, false))
                                {
                                    backupEvent.BackupAnalysisEvent = backupAnalysisFile.Deserialize<BackupAnalysisEventArgs>();
                                }

                                break;
                            }
                            catch (IOException)
                            {
                                tryCounter++;
                                if (tryCounter < 5)
                                {
                                    System.Threading.Thread.Sleep(100);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                logger.Warn(e, $"Could not set BackupAnalysisEvent ({backupAnalysisPath}) on BackupEvent");
                                break;
                            }
                        }
                    }

                    ssFactory.CreateEventManager().QueueEvent(backupEvent);
                    
                    // The orphan flag is cleared only now that the event has been queued. If an
                    // exception was thrown earlier, the flag stays set from the start of the run.
                    this.LocalSettings.OrphanFilesMayBePresent = false;
                    this.LocalSettings.DataSelected = totalSizeOfAllCountedFilesInBackup;
                    this.LocalSettings.ProtectedSizeLB = backupEvent.ProtectedSizeLB;
                    // Takes the attempt number from the task parameter Attempt, or 0 when it is
                    // absent.
                    this.LocalSettings.BackupAttempts = taskParams.GetValueOrDefault("Attempt", 0);
                    this.LocalSettings.AccountType = "Backup";
                    this.LocalSettings.MirrorUser = null;
                    this.LocalSettings.LastBackupDate = backupDate;
                    SaveLocalSettings();

                    // The task counts as done from here. Failures while cleaning up or queuing
                    // follow-up tasks below are logged or thrown, but they do not undo the
                    // finalisation.
                    isTaskDone = true;

                    message = Properties.Resources.Finalising_backup__removing_temporary_folders;
                    //not necessary to remove the layout file, backup info file etc explicitly, as we are nuking the directory
                    try
                    {
                        recvDir.DeleteDirectory();
                    }
                    catch (IOException e)
                    {
                        // A failed delete of the temp folder is only logged as a warning.
                        LogWarn(Properties.Resources.Could_not_delete_contents_of_Temp_Backups_directory_x, e.Message);
                    }
                    
                    activityManager.AccountLogout(this);

                    //delete any stale backup directories: Temp\Backups\YYDDMMHHmmss pre-dating this backup
                    var backupTempFolder = Formatting.CombinePaths(AccountDir, "Temp", "Backups");
                    // Other temp backup folders count as stale if their name parses to a date
                    // earlier than this backup or does not parse at all. The list is built before
                    // anything is deleted.
                    var staleBackupFolders = Directory.GetDirectories(backupTempFolder).Where(dir =>
                    {
                        try
                        {
                            var date = Path.GetFileName(dir).ToDateTime();
                            return date < backupDate;
                        }
                        catch (Exception)
                        {
                                //unable to parse the date - assume stale
                            return true;
                        }
                    }).ToArray();

                    DeleteOldBackupSessions();

                    // When the index is out of date, the whole Temp/Backups folder is deleted
                    // directly instead of queuing the cleanup task, and a fixing integrity check
                    // is queued.
                    if (dataIndexWasLoadedDirty)
                    {
                        if (staleBackupFolders.Any())
                        {
                            LogInfo("Found previous partial backups that will be purged");
                            try { backupTempFolder.DeleteDirectory(); }
                            catch (Exception e) { LogException(LogLevel.Warn, "Unable to delete partial backups: " + e.Message ,e);}
                        }

                        //queue an integrity check with fix in the account - must be in the account because we don't want it deleted in the case of a repair
                        LogWarn("Data index is out of date; queuing Quick Integrity Check with Fixes Enabled");
                        // Queues the quick check without CRCs, with fixes on and at Error log
                        // level, with a description that names this task.
                        QueueIntegrityCheck(false, false, true, null, LogLevel.Error, GetTaskDescription() + ": Data index is out of date");
                    }
                    else
                    {
                        // On the normal path, stale folders are cleaned by a queued
                        // CleanupBackupSessions task that gets this backup's date. A conflict with
                        // an already queued task is only logged.
                        if (staleBackupFolders.Any())
                        {
                            LogInfo("Found previous partial backups that will be purged");
                            try
                            {
                                ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(AccountTask.CleanupBackupSessions, accountGuid,
                                    new Dictionary<string, string>
                                    {
                                        { "BackupDate", backupDate.ToFileName() },
                                        { "InitiatedBy" , GetTaskDescription() }
                                    });
                            }
                            catch (TaskConflictException e)
                            {
                                LogException(LogLevel.Debug, "Could not queue task", e);
                            }
                        }

                        DetectAndRepairOrphanFilesIfEnabled(SSGlobals.Settings.OrphanDetectionAfterBackup, dataIndex);

                        //queue an integrity check (if needed) at the end of the backup - avoids any race condition issues with preventing verify while a backup is occurring
                        var withCrcs = accountSettings.IntegrityCheckCrcs;
                        var withPatchCrcs = accountSettings.IntegrityCheckPatches;
                        var fixes = accountSettings.IntegrityFixErrors;

                        // Follows the account's integrity schedule. OnceOff queues one check and
                        // then sets the schedule to Disabled and saves it. AfterEachBackup queues
                        // a check after every backup. An unknown value is only logged.
                        switch (accountSettings.IntegritySchedule)
                        {
                            case IntegrityCheckSchedule.OnceOff:
                                QueueIntegrityCheck(withCrcs, withPatchCrcs, fixes, "Last", LogLevel.Warn, "IntegrityCheck Schedule - OnceOff");
                                //clear the schedule
                                accountSettings.IntegritySchedule = IntegrityCheckSchedule.Disabled;
                                SaveAccountSettings();
                                break;
                            case IntegrityCheckSchedule.AfterEachBackup:
                                QueueIntegrityCheck(withCrcs, withPatchCrcs, fixes, "Last", LogLevel.Warn, "IntegrityCheck Schedule - AfterEachBackup");
                                break;
                            case IntegrityCheckSchedule.Disabled:
                                break;
                            default:

                                LogWarn(Properties.Resources.Unknown_integrity_check_schedule_x, accountSettings.IntegritySchedule);
                                break;
                        }

                        //Queue a rollup check for this account       
                        ssFactory.CreateAccountManager().QueueRollUpCheck(accountGuid);
                    }

                    // Telemetry is sent on both paths, after the follow-up work has been queued.
                    SendTelemetry(backupEvent, mountPointIds, dirCount, linkCount, missingCountTotal, embeddedCount, embeddedSize, hashlessCount, hashlessSize);
                }
                catch (TaskConflictException e)
                {
                    // A conflict from queuing a follow-up task is logged at Debug and swallowed.
                    // The success log and the malware steps below still run.
                    LogException(LogLevel.Debug, "Could not queue task", e);
                }
                catch (Exception e)
                {
                    //Something unexpected happened, e.g. corrupt index file
                    LogException(LogLevel.Error, e.Message, e);
                    throw;
                }
            }

            // Reached when the block completes, or when a TaskConflictException was swallowed.
            LogInfo("Backup {0} finalised successfully", backupDate.ToFileName());
            // Turned off again so the done message is not logged a second time.
            this.SkipDoneMessage = true;

            QueueCalculateOnDiskFootprint();

            // When scanning applies, the UNSCANNED backups are either queued for the ML scanner or
            // scanned here. If the inline scan does not finish, it is queued with the same
            // parameters.
            if (QueueMalwareScan())
            {
                var taskParams = new Dictionary<string, string>
                {
                    {"InitiatedBy", GetTaskDescription()},
                    {"AccountGuid", accountGuid},
                    {"BackupsToScan", "UNSCANNED"},
                    {"MalwareScanner", "ML"},
                };
                if (SSGlobals.Settings.QueueMalwareTask)
                {
                    ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.MalwareScan, AccountGuid, taskParams, null, true);
                }
                else
                {
                    // If we should not queue the task, then we execute it immediately in this task.
                    using (var malwareScanTask = new Tasks.Gen3.MalwareScan.MalwareScanTask(taskParams))
                    {
                        malwareScanTask.Execute();
                        if (!malwareScanTask.IsTaskDone)
                        {
                            ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.MalwareScan, AccountGuid, taskParams, null, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a malware scan follows. Non-cloud accounts need the setting that enables
        /// scanning them, and cloud backup accounts need a client version of at least
        /// _minMawareEseVersion. Both scanner URLs must be set, and the account's comma-separated
        /// feature list must contain the entry 122 once trimmed.
        /// </summary>
        private bool QueueMalwareScan()
        {
            if (accountSettings.TypeId != (int)AccountType.CloudBackup && !SSGlobals.Settings.ScanCloudAccountsForMalware)
            {
                return false;
            }
            if (accountSettings.TypeId == (int)AccountType.CloudBackup && accountSettings.ClientVersion < _minMawareEseVersion)
            {
                return false;
            }
            return !(
                    SSGlobals.Settings.IxvitraFeatureExtractionUrl.IsNullOrEmpty()
                    ||
                    SSGlobals.Settings.IxvitraMalwarePredictBinaryUrl.IsNullOrEmpty()
                    ||
                    !accountSettings.Features.Split(',')
                    .Select(f => f.Trim()).Contains("122")
                    );
        }

        /// <summary>
        /// Sends one completion event to Application Insights, with text properties and numeric
        /// metrics taken from the backup event and from the counts passed in. Any failure is logged
        /// at Error and swallowed.
        /// </summary>
        private void SendTelemetry(BackupEventArgs backupEvent, List<Guid> mountPointIds, int dirCount, int symLinkCount,
            int missingCountTotal, int embeddedCount, long embeddedSize, int hashlessCount, long hashlessSize)
        {
            //write some stuff to server telemetry
            try
            {
                var telemetryClient = new TelemetryClient(SPService.TelemetryConfiguration);

                var telemetryStrings = new Dictionary<string, string>
                    {
                        {"Generation", "3"},
                        {"AccountGuid", accountGuid},
                        {"BackupDate", backupDate.ToString("o")},
                        {"BackupType", ((BackupType) backupEvent.BackupType).ToString()},
                        {"MountPointIds", string.Join(", ", mountPointIds)}
                    };
                // Numeric values are widened to double, which the telemetry metrics require. Most
                // come from the already filled backup event, so this must run after
                // FillEventStats.
                var telemetryMetrics = new Dictionary<string, double>
                    {
                        {"AccountLimit", backupEvent.AccountLimit},
                        {"AgentRemoteFilesSize", backupEvent.AgentFilesSize},
                        {"DirectoryCount", dirCount},
                        {"EmbeddedCount", embeddedCount},
                        {"EmbeddedSize", embeddedSize},
                        {"HardLimit", backupEvent.HardLimit},
                        {"HashlessCount", hashlessCount},
                        {"HashlessSize", hashlessSize},
                        {"IndexFileSize", backupEvent.IndexFileComp},
                        {"IndexSize", backupEvent.IndexSize},
                        {"MissingCount", missingCountTotal},
                        {"NewFileCount", backupEvent.NewFileCountLB},
                        {"NewFileSizeUnc", backupEvent.NewFileSizeUncLB},
                        {"OnDiskCount", backupEvent.OnDiskCount},
                        {"OnDiskCountAll", backupEvent.OnDiskCountAll},
                        {"OnDiskDuplicationCount", backupEvent.OnDiskCountDup},
                        {"OnDiskDuplicationSize", backupEvent.OnDiskSizeDup},
                        {"OnDiskSize", backupEvent.OnDiskSize},
                        {"PatchFileCount", backupEvent.PatchFileCountLB},
                        {"PatchSize", backupEvent.PatchSizeLB},
                        {"ProtectedCount", backupEvent.ProtectedCountLB},
                        {"ProtectedDuplicationSize", backupEvent.ProtectedSizeDup},
                        {"ProtectedFolderCount", backupEvent.ProtectedFolderCountLB},
                        {"ProtectedSize", backupEvent.ProtectedSize},
                        {"ProtectedSizeLB", backupEvent.ProtectedSizeLB},
                        {"SelectedCount", backupEvent.SelectedCount},
                        {"SelectedSize", backupEvent.SelectedSize},
                        {"SymLinkCount", symLinkCount},
                        {"TotalMountPoints", mountPointIds.Count},
                        {"TransferSize", backupEvent.TotReceivedSizeCompLB}
                    };

                telemetryClient.TrackEvent(Properties.Resources.Backup_Completed, telemetryStrings, telemetryMetrics);
            }
            catch (Exception e)
            {
                LogException(LogLevel.Error, string.Format(Properties.Resources.Exception_while_sending_event_e, e.Message), e);
                //could not send telemetry, not a problem
            }
        }

        /// <summary>
        /// Moves the folder with up to four attempts: tries counts down from 3, and the exception
        /// is rethrown when it reaches 0. There is a 1-second pause before each retry.
        /// </summary>
        private void MoveDirectoryWithRetries(string sourceDirName, string destDirName)
        {
            int tries = 3;
            while (true)
            {
                try
                {
                    LogDebug("Moving backup folder to {0}", destDirName);
                    Directory.Move(sourceDirName, destDirName);
                    break;
                }
                catch (Exception e)
                {
                    // The post-decrement compares the old value, so failures with tries at 3, 2
                    // and 1 retry, and the fourth failure rethrows.
                    if (tries-- == 0)
                    {
                        throw;
                    }
                    LogException(LogLevel.Info, "Attempting retry of directory move in 1 second", e);
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Deletes the account's backup-client HTTP sessions whose context date is earlier than
        /// this backup's date. Sessions from the same date or later are kept.
        /// </summary>
        private void DeleteOldBackupSessions()
        {
            var sessionManager = ssFactory.CreateSessionManager();
            var sessions = sessionManager.GetSessions(accountGuid)
                .Where(s => s.SessionType == HttpSessionType.BackupClient);
            foreach (var session in sessions)
            {
                if (session.ContextDate < backupDate)
                {
                    LogInfo("Deleting backup session " + session.SessionName);
                    sessionManager.DeleteSession(session.SessionName);
                }
            }
        }
    }
}
