/*
 * Imports client-made snapshot backups into an account's storage, one subfolder of the source
 * directory at a time. For each folder, LoadIndexEntriesGen2 decrypts the client index with the
 * user key, writes a copy encrypted with the account data key, and collects its file entries. The
 * concurrent loop in ImportSnapshotGen2 then sends each entry through CheckEntryType, which sorts
 * out duplicates, UnchangedFileEntry links and patches that lack a base. Only new data reaches
 * ImportDataGen2, which re-encrypts it into the data directory. The counter fields are reset per
 * folder, updated under a lock or with Interlocked, and read by SaveBackupStats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.BackupSet;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Strings;
using static Renvinex.Utilities.Storage;
using F = System.IO.File;
using Resources = Garmevan.StoragePlatform.StorageServer.Properties.Resources;
using StreamExtensions = Renvinex.Utilities.Streams.Extensions;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen1.Backup
{
   
    /// <summary>
    /// Supplies the engine that performs a backup snapshot import
    /// </summary>
    public class BackupSnapshotImport : BackgroundTask
    {
        /// <summary>
        /// Gets or sets the client request information for the duration of this backup session.
        /// <para>This property should be checked for a null reference since it may not have been set</para>
        /// </summary>
        public IClientRequest Request { private get; set; }

        /// <summary>
        /// Set when the task object is built, not when Execute starts, so the reported import
        /// Duration also covers any time before Execute runs.
        /// </summary>
        private DateTime importStartTime = DateTime.UtcNow;

        /// <summary>
        /// Hashes of newly stored, non-patch, non-small files, collected across all imported
        /// folders and queued for global export once after the loop.
        /// </summary>
        private List<byte[]>   filesToExport;
        private String         importToTempDir;
        private String         importSnapshotFromDir;
        /// <summary>
        /// Sum of LocalSize over physical entries; it sets the progress range for the copy phase.
        /// </summary>
        private Int64          totalSize;
        private Int32          smallFileCount;
        private Int32          logicalFileCount;
        private Int32          physicalFileCount;
        private Int32          directoryCount;
        private Int32          patchFileCount;
        private Int32          fullFileCount;
        private Int64          newSizeComp;
        private Int64          newSizeUnc;
        private Int64          patchCompSize;
        private Int64          patchBaseSize;
        private Int64          patchNewSize;
        private Int64          patchSize;
        private Int64          protectedSizeLB;
        private Int64          indexFileComp;
        /// <summary>
        /// Set when a folder's backup index already exists in BackupDir, so an import that copies
        /// nothing is not reported as a failure.
        /// </summary>
        private Boolean        snapshotAlreadyImported;

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupSnapshotImport"/> class.
        /// </summary>
        /// <param name="taskParams">The task params.</param>
        public BackupSnapshotImport(Dictionary<String, String> taskParams)
        {
            // Dictionary indexer below throws KeyNotFoundException if the parameters have no
            // "AccountGuid" entry.
            this.taskParams = taskParams;

            this.activityType = ActivityType.SnapshotImport;

            this.LogContext["color"] = BaseSettings.BackupColor;

            // Both constructors add the same list, so an import cannot run beside another import,
            // a backup or a verify.
            ProhibitedConcurrentTasks.Add(ActivityType.SnapshotImport);
            ProhibitedConcurrentTasks.Add(ActivityType.BACKUP);
            ProhibitedConcurrentTasks.Add(ActivityType.Verify);

            Initialise(taskParams["AccountGuid"]);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BackupSnapshotImport"/> class.
        /// </summary>
        /// <param name="taskFile">The task file.</param>
        public BackupSnapshotImport(FileStream taskFile)
            : base(taskFile)
        {
            // Account initialisation is left to the base constructor that reads the task file.
            this.activityType = ActivityType.SnapshotImport;

            LogContext["color"] = BaseSettings.BackupColor;

            ProhibitedConcurrentTasks.Add(ActivityType.SnapshotImport);
            ProhibitedConcurrentTasks.Add(ActivityType.BACKUP);
            ProhibitedConcurrentTasks.Add(ActivityType.Verify);
        }

        /// <summary>
        /// Returns a brief (typically two to three word) string describing the nature of this particular task
        /// </summary>
        /// <returns>
        /// A short string
        /// </returns>
        public override string GetTaskDescription()
        {
            return Resources.Backup_Snapshot_Import;
        }


        /// <summary>
        /// Executes the backup snapshot import process
        /// </summary>
        public override void Execute()
        {
            this.InitialiseWorkingFolders();
            byte[] newDataKey;
            // The data key cache is keyed by the hex SHA-1 hash of the account GUID.
            SSGlobals.DataKeyCache.TryGetValue(Conversion.ToHex(Conversion.ToSHA1Hash(AccountGuid)), out newDataKey);
            // CheckDataKey is given the cached key only when no key has been loaded yet.
            if (this.dataKey == null && newDataKey != null)
            {
                CheckDataKey(newDataKey);
            }
            // The task needs both the account data key (for re-encrypting) and the cached key (for
            // decrypting client data), so it returns quietly with a retry message instead of
            // failing.
            if(this.dataKey == null || newDataKey == null)
            {
                this.TaskMessage = "Encryption key not available, retry later.";
                LogDebug(this.TaskMessage);
                return;
            }

            base.Execute();

            // Added after base.Execute, so global indexing is blocked only while the import itself
            // is running.
            this.ProhibitedConcurrentTasks.Add(ActivityType.GlobalIndexing);

            // Concurrency is on unless the task parameters turn it off.
            Boolean allowConcurrency = this.taskParams.GetValueOrDefault("AllowConcurrency", true);

            // Snapshots placed under the service's own import folder are always deleted as they
            // are imported, whether or not DeleteSnapshot is set.
            Boolean forceServiceImport = this.importSnapshotFromDir.StartsWith(SSGlobals.Settings.SnapshotImportFolder);
            Int32 successCount = 0;

            // Each subfolder is one snapshot, and its folder name is parsed as the backup date.
            String[] importDirs = Directory.GetDirectories(this.importSnapshotFromDir);

            this.filesToExport = new List<Byte[]>();
            using (var dataIndex = this.GetValidDataIndex("BackupSnapshotImport"))
            {
                for (var i = 0; i < importDirs.Length; i++)
                {
                    // The "x of y" prefix is set only when there is more than one snapshot; for
                    // the third of five folders it receives 3 and 5.
                    if (importDirs.Length > 1)
                    {
                        this.MessagePrefix = Resources.Backup_x_of_y.FormatWith(i + 1, importDirs.Length);
                    }
                    // The same data index is shared by every snapshot, so data imported from an
                    // earlier folder counts as a duplicate for later ones.
                    if (this.ImportSnapshotGen2(importDirs[i], newDataKey, allowConcurrency, dataIndex, forceServiceImport))
                    {
                        successCount++;
                    }
                }
                // One save after all folders, inside the using block, so the index is written
                // before it is disposed.
                dataIndex.SaveToFile(this);
            }

            if (this.filesToExport.Count > 0)
            {
                QueueExportToGlobal(this.filesToExport);
            }

            this.message = Resources.Deleting_temporary_files;
            // Temporary files are removed before the no-snapshot check, so they are cleaned up
            // even when the task then throws.
            FileSystem.DeleteDirectory(this.importToTempDir);

            // A run counts as failed only when no folder imported and none was skipped as already
            // imported; the throw happens before the enable event and CleanUp.
            if (successCount == 0 && !snapshotAlreadyImported)
            {
                this.LogError(Resources.Snapshot_backups_should_be_copied_to_one_or_more_folders_with_names_in_the_format, this.importSnapshotFromDir);
                throw new ApplicationException(String.Format(Resources.There_were_no_snapshot_backups_found_in_x, this.importSnapshotFromDir));
            }

            var deleteFiles = false;

            // Any value whose string form parses as "true" enables deletion; anything else leaves
            // deleteFiles false.
            Boolean.TryParse(this.taskParams.GetValueOrDefault(Resources.DeleteSnapshot, false).ToString(), out deleteFiles);

            var eventManager = this.ssFactory.CreateEventManager();
            eventManager.QueueEvent(new AccountEnableEventArgs
            {
                AccountGuid = this.AccountGuid,
                AccountId = this.accountSettings?.AccountId,
                GroupId = this.accountSettings?.GroupId,
                Active = true,
                BackupEnabled = true
            });

            this.isTaskDone = true;
            
            // Runs after isTaskDone is set.
            CleanUp(forceServiceImport || deleteFiles);
            QueueCalculateOnDiskFootprint();
        }

        /// <summary>
        /// Deletes the source folder when required (failure is only logged), then removes empty
        /// folders from both per-account locations under the import folder. One location is keyed
        /// by account GUID, the other by group and account name. This overwrites
        /// importSnapshotFromDir, which no longer points at the source afterwards.
        /// </summary>
        private void CleanUp(bool mustDeleteFiles)
        {
            if (mustDeleteFiles)
            {
                try
                {
                    FileSystem.DeleteDirectory(importSnapshotFromDir);
                }
                catch (Exception)
                {
                    this.LogWarn("Could not delete directory {0}", importSnapshotFromDir);
                }
            }

            try
            {
                this.importSnapshotFromDir = Formatting.CombinePath(SSGlobals.Settings.SnapshotImportFolder, this.accountSettings.AccountGuid);
                if (Directory.Exists(this.importSnapshotFromDir))
                {
                    FileSystem.DeleteEmptyDirectories(this.importSnapshotFromDir);
                }

                this.importSnapshotFromDir = Formatting.CombinePaths(SSGlobals.Settings.SnapshotImportFolder, Conversion.LocalizeSeparators(this.accountSettings.AccountGroup), this.accountSettings.AccountName);
                if (Directory.Exists(this.importSnapshotFromDir))
                {
                    FileSystem.DeleteEmptyDirectories(this.importSnapshotFromDir);
                }
            }
            catch (Exception)
            {
                //just clean up
            }
        }

        /// <summary>
        /// Imports one snapshot folder and returns true once its index has been moved into
        /// BackupDir and its references added. It returns false for a missing or undecryptable
        /// index and for a snapshot already imported.
        /// </summary>
        private Boolean ImportSnapshotGen2(String importDir, Byte[] userKey, Boolean allowConcurrency, DataIndex dataIndex, Boolean mustDeleteFiles)
        {
            var result = false;

            // The index file name is tried first with a capital letter, then in lower case.
            var indexFile = Formatting.CombinePath(importDir, "Index.dat");

            if(!F.Exists(indexFile))
            {
                indexFile = Formatting.CombinePath(importDir, "index.dat");
            }

            this.LogInfo(Resources.Starting_import__Source_directory_x, importDir);

            if (!File.Exists(indexFile))
            {
                this.LogInfo("Could not find index file in {0}", importDir);
                return false;
            }

            // The snapshot date comes from the folder name, and BackupInfo derives the backup
            // index file name from it.
            var backupInfo = new BackupInfo { Date = Path.GetFileName(importDir).ToDateTime() };

            var backupIndexPath = Formatting.CombinePath(this.BackupDir, backupInfo.FileName);
            // An existing backup index marks the snapshot as done; because the index only gets
            // this name at the end, an interrupted import is not skipped on retry.
            if (F.Exists(backupIndexPath))
            {
                snapshotAlreadyImported = true;
                this.LogWarn(Resources.The_Backup_Snapshot_has_already_been_imported);
                return false;
            }

            SetMessageAndLog(Resources.Loading_and_sorting_index_entries);

            int indexVersion;
            try
            {
                // Only the first four bytes are decrypted, as a check that the user key works
                // before any data is processed; any exception while reading or converting them is
                // treated as a bad key.
                using (var reader = Renvinex.Utilities.Storage.ReadUncachedFile(indexFile).DecryptWithBlowfishCBC(userKey))
                {
                    indexVersion = reader.ReadInt32();
                }
                indexVersion.SignatureToFormat();
            }
            catch
            {
                this.LogError("Could not decrypt index file; the encryption key might no longer be valid");
                this.EncounteredErrors = true;
                return false;
            }

            // The re-encrypted index is written to a .tmp file and moved into place only after all
            // data has been imported.
            var indexTmp = backupIndexPath + ".tmp";
            var backupEntries = this.LoadIndexEntriesGen2(userKey, indexFile, indexTmp);

            var l = Formatting.QuantStr(physicalFileCount, Resources.file);
            this.LogInfo(Resources.Re_encrypting_and_importing_x_files_into_storage, l, totalSize.ToSizeString());

            var baseMessage = Resources.Importing_x.FormatWith(l);
            this.message = baseMessage;
            // Counts down physical entries for the status text; it is read and decremented only
            // inside CheckEntryType's lock.
            var remaining = this.physicalFileCount;

            // Keyed by content thumbprint, so each distinct content is stored once. Later entries
            // with the same thumbprint go to duplicates and become extra references only.
            var entriesToAdd = new Dictionary<Thumbprint, BackupEntry>(Thumbprint.Comparer);
            var duplicates = new List<LogicalFileEntry>();
            var filteredEntries = new HashList();
            var indexingLock = new Object();
            string globalDir = this.GlobalDataDir;
            var importPath = importDir;

            // The copy phase reports progress in bytes of LocalSize, matching totalSize.
            this.StartProgress(totalSize);

            // Entries may run on several threads; shared collections and counters are touched only
            // under indexingLock, except the small-file count, which uses Interlocked.
            backupEntries.ForEachConcurrently(allowConcurrency, this.ConcurrencyOptions,
                (backupEntry) =>
                {
                    if (this.Terminated)
                    {
                        throw new OperationCanceledException();
                    }

                    var logicalFileEntry = backupEntry.FileEntry;

                    this.LogTrace("Importing {0}", logicalFileEntry);

                    var thumbprint = logicalFileEntry.Thumbprint;

                    // Only entries whose content must be copied get past this check; duplicates,
                    // links and unusable patches return here.
                    if (!CheckEntryType(dataIndex, logicalFileEntry, indexingLock, baseMessage, thumbprint, entriesToAdd, duplicates, backupEntry, globalDir, filteredEntries, ref remaining)) return;

                    if (this.Logger.IsTraceEnabled)
                    {
                        this.LogTrace("Importing {0} byte file with CRC {1:X8} and path hash {2}", logicalFileEntry.LocalSize, logicalFileEntry.LocalCrc, logicalFileEntry.PathHash.ToHex());
                    }

                    var clientName = Renvinex.Utilities.Storage.GetLegacyBucketFileName(logicalFileEntry.PathHash, true);

                    try
                    {
                        this.ImportDataGen2(userKey, dataIndex, mustDeleteFiles, importPath, clientName, backupEntry, logicalFileEntry, thumbprint);
                    }
                    catch (Exception ex)
                    {
                        // A failed copy filters the entry's path hash and withdraws the pending
                        // reference, so the data index never refers to data that was not stored.
                        this.LogException(LogLevel.Warn, Resources.Unable_to_import_x_y.FormatWith(clientName, ex.Message), ex);
                        lock (indexingLock)
                        {
                            filteredEntries.Add(logicalFileEntry.PathHash);
                            entriesToAdd.Remove(thumbprint);
                        }
                    }
                });
            
            if (filteredEntries.Count > 0)
            {
                // The filter file sits beside the backup index with the same name and a .filter
                // extension.
                filteredEntries.SaveToFile(Path.ChangeExtension(backupIndexPath, ".filter"));
            }

            // Publishing the index before deleting the client's copy means the encrypted index
            // always exists in at least one place.
            Renvinex.Utilities.Storage.MoveFile(indexTmp, backupIndexPath);
            
            Renvinex.Utilities.Storage.DeleteFile(indexFile, true);

            // References are added only after every copy has finished, so failed entries were
            // already removed from entriesToAdd.
            this.AddReferencesToDataIndex(dataIndex, entriesToAdd, duplicates, globalDir);

            this.SaveBackupStats(dataIndex, backupInfo);

            result = true;

            // The folder's deletion depends on the flag passed in as forceServiceImport; an
            // IOException leaves the folder in place and the import still counts as done.
            if (mustDeleteFiles)
            {
                try
                {
                    FileSystem.DeleteDirectory(importDir);
                }
                catch (IOException)
                {

                }
            }

            return result;
        }

        /// <summary>
        /// Updates the statistics for one entry, then decides under indexingLock whether its data
        /// must be copied. It returns true only after adding the entry to entriesToAdd. Rejected
        /// entries either go to duplicates (still referenced), or have their path hash filtered and
        /// FileEntry and HashForFileName cleared.
        /// </summary>
        private Boolean CheckEntryType
        (
            DataIndex dataIndex,
            LogicalFileEntry logicalFileEntry,
            Object indexingLock,
            String baseMessage,
            Thumbprint thumbprint,
            Dictionary<Thumbprint, BackupEntry> entriesToAdd,
            List<LogicalFileEntry> duplicates,
            BackupEntry backupEntry,
            String globalDir,
            HashList filteredEntries,
            ref Int32 remaining
        )
        {
            var patchEntity = logicalFileEntry as PatchFileEntry;
            var isDirectory = logicalFileEntry is UnchangedFileEntry;
            lock (indexingLock)
            {
                // The status shows the count before this entry is subtracted.
                this.message = baseMessage + "; " + remaining.ToString("N0") + Resources.remaining;

                // Only physical entries count down, matching how physicalFileCount was tallied.
                if (logicalFileEntry is PhysicalFileEntry) remaining--;

                // Patch statistics track both sizes: for a patch turning a 1,000-byte base into a
                // 1,200-byte file, patchBaseSize grows by 1,000 and patchNewSize by 1,200.
                if (patchEntity != null)
                {
                    this.patchFileCount++;
                    this.patchCompSize += patchEntity.LocalSize;
                    this.patchBaseSize += patchEntity.PrePatchThumbprint.Size;
                    this.patchNewSize += logicalFileEntry.Size;
                    this.patchSize += patchEntity.PatchSize;
                }
                else if (!isDirectory)
                {
                    this.fullFileCount++;
                    this.newSizeUnc += logicalFileEntry.Size;
                    this.newSizeComp += logicalFileEntry.LocalSize;
                }

                // Content is a duplicate if it is already queued in this import or already on disk
                // in the data index. With concurrency, whichever thread takes the lock first owns
                // the copy and the other becomes a duplicate.
                var existingEntry = dataIndex.GetEntry(thumbprint);
                var isPending = entriesToAdd.ContainsKey(thumbprint);
                // An index entry whose data is not on disk is not a duplicate, so its content is
                // imported again.
                var isDuplicate = isPending || (existingEntry != null && existingEntry.PresentOnDisk);

                if (isDuplicate)
                {
                    duplicates.Add(logicalFileEntry);
                    this.LogTrace("Discarding duplicate file {0}", logicalFileEntry);

                    // Duplicates skip the copy, so their bytes are counted as done here to keep
                    // progress able to reach totalSize.
                    if (!isDirectory) AdvancePositionThreadSafe(logicalFileEntry.LocalSize);

                    backupEntry.FileEntry = null;
                    backupEntry.HashForFileName = null;

                    return false;
                }

                // UnchangedFileEntry entries never copy data and are not added to entriesToAdd or
                // duplicates here.
                if (isDirectory)
                {
                    //Check that the physical file that may have been hard-linked to actually exists

                    if (existingEntry == null)
                    {
                        var fileName = thumbprint.GetFileNameOrDefault();

                        // When a global data directory exists, the chain for a non-legacy
                        // thumbprint is pulled from it into the account's data directory before
                        // checking.
                        if (globalDir != null && fileName != null && !thumbprint.IsLegacyFormat)
                        {
                            DataFileGen1.ImportChain(globalDir, this.DataDir, fileName);
                        }

                        // A link whose target file is still missing is filtered.
                        if (fileName == null || !FileSystem.Exists(Formatting.CombinePath(this.DataDir, fileName)))
                        {
                            this.LogWarn(Resources.Unable_to_import_link_to_non_existent_file_x, fileName);
                            filteredEntries.Add(logicalFileEntry.PathHash);
                            backupEntry.FileEntry = null;
                            backupEntry.HashForFileName = null;
                            return false;
                        }
                    }

                    // If the data index already has an entry for this thumbprint (one not on disk,
                    // since duplicates returned earlier), the link is accepted without a check.
                    return false;
                }

                if (patchEntity != null)
                {
                    //Ensure that the base file exists

                    var existingBaseEntry = dataIndex.GetEntry(patchEntity.PrePatchThumbprint);

                    // A patch can only be stored when its base content is on disk; otherwise it is
                    // filtered and not imported.
                    if (existingBaseEntry == null || !existingBaseEntry.PresentOnDisk)
                    {
                        this.LogWarn(Resources.Unable_to_import_patch_e, "Base file is missing");
                        filteredEntries.Add(logicalFileEntry.PathHash);
                        backupEntry.FileEntry = null;
                        backupEntry.HashForFileName = null;
                        return false;
                    }

                    // The patch is pointed at the thumbprint object held by the data index entry
                    // for its base.
                    patchEntity.PrePatchThumbprint = existingBaseEntry.Thumbprint;
                }

                // Under the lock, so a second entry with this thumbprint will see it as pending.
                entriesToAdd.Add(thumbprint, backupEntry);
            }

            return true;
        }

       
        #region Utilities and Generation-specific methods

        /// <summary>
        /// Decrypts one client data file with the user key and writes it through DataFileGen1 under
        /// the account data key. Small files go into the data index's small-file container; others
        /// are moved from their .tmp path into DataDir. Returns false when the source is gone but
        /// the target file is already in DataDir, true after a copy; exceptions go to the caller,
        /// which filters the entry.
        /// </summary>
        private Boolean ImportDataGen2
        (
            Byte[]           userKey,
            DataIndex        dataIndex,
            Boolean          mustDeleteFiles,
            String           importPath,
            String           clientName,
            BackupEntry          backupEntry,
            LogicalFileEntry logicalFileEntry,
            Thumbprint       thumbprint
        )
        {
            var absClientPath = Formatting.CombinePath(importPath, clientName);
            var dataStream = default(Stream);

            try
            {
                dataStream = Renvinex.Utilities.Storage.ReadUncachedFile(absClientPath);
            }
            catch (IOException ex)
            {
                // An IOException on a file that still exists is a real read error and is rethrown.
                if (File.Exists(absClientPath))
                {
                    throw;
                }

                //the input file probably disappeared due to a hard link operation; check if the file already exists in DataDir

                LogException(LogLevel.Trace, ex.Message, ex);

                // A missing source is accepted only if the file named from the entry's hash is
                // already present in DataDir.
                var fileName = Renvinex.Utilities.Storage.GetBucketFileName(backupEntry.HashForFileName);
                var fullPath = Formatting.CombinePath(this.DataDir, fileName);

                if (!F.Exists(fullPath))
                {
                    throw;
                }

                // The existing file is in DataDir, not the small-file container, so the reference
                // must not be marked small.
                backupEntry.IsSmallFile = false;

                this.LogTrace("Using existing file {0}", fileName);

                return false;
            }
            
            // A file whose LocalSize equals the threshold still counts as small.
            var smallFile = (logicalFileEntry.LocalSize <= this.SmallFileThreshold);

            using (var decryptStream = dataStream.DecryptWithBlowfishCBC(userKey))
            {

                // The leading Int32 is the compression signature; it is written back unchanged as
                // the first value of the stored data.
                var indexVersion = decryptStream.ReadInt32();
                // Legacy thumbprints copy the whole decrypted stream; newer ones copy exactly
                // LocalSize bytes.
                var dataLength = thumbprint.IsLegacyFormat ? decryptStream.Length : logicalFileEntry.LocalSize;

                var dataFile = new DataFileGen1(DataDir, this.dataKey, thumbprint, smallFile, CryptoStreamMode.Write, CancellationTokenSource.Token)
                {
                    PrePatchThumbprint = logicalFileEntry.GetPrePatchThumbprint(),
                    Compression = indexVersion.SignatureToFormat(),
                    SmallFileContainer = dataIndex.SmallFileContainer,
                    PathSuffix = ".tmp",
                    DataLength = dataLength,
                    DataCrc = logicalFileEntry.LocalCrc
                };

                using (var dataFileStream = dataFile.GetDataStreamForWriting())
                {
                    dataFileStream.WriteInt32(indexVersion);

                    var oldPos = 0L;

                    // The callback passes a running total, so only the difference is added:
                    // callbacks at 65,536 and 131,072 add 65,536 each. Returning false once
                    // terminated stops the copy.
                    StreamExtensions.CopyTo(decryptStream, dataFileStream, dataLength, (bytesCopied, bytesTotal) =>
                    {
                        AdvancePositionThreadSafe(bytesCopied - oldPos);
                        oldPos = bytesCopied;
                        return !this.Terminated;
                    });
                }

                if (smallFile)
                {
                    backupEntry.IsSmallFile = true;
                    Interlocked.Increment(ref this.smallFileCount);
                }
                else
                {
                    // Only large files need moving; the data file was written with the .tmp
                    // suffix.
                    Renvinex.Utilities.Storage.MoveFile(dataFile.Path, Formatting.CombinePath(DataDir, dataFile.FileName));
                }

                backupEntry.VolumeId = dataFile.VolumeId;

                this.LogTrace("Imported {0} to {1}", clientName, dataFile.FileName);
            }

            // Source files of small entries are not deleted here; they are removed with the folder
            // when it is deleted.
            if (mustDeleteFiles && !smallFile)
            {
                Renvinex.Utilities.Storage.DeleteFile(absClientPath, true);
            }

            return true;
        }

        /// <summary>
        /// Resets all per-folder statistics, then reads the client index through one pass that both
        /// collects entries and writes the AES-encrypted copy to newTmpPath. Returns the logical
        /// file entries sorted. Example: one physical entry (Size 250, LocalSize 100), one other
        /// logical entry (Size 50) and one non-logical entry give logicalFileCount 2,
        /// physicalFileCount 1, totalSize 100, protectedSizeLB 300 and directoryCount 1.
        /// </summary>
        private List<BackupEntry> LoadIndexEntriesGen2(Byte[] userKey, String oldIndexPath, String newTmpPath)
        {
            this.LogTrace("Loading index entries for generation 2");

            // Counters must be reset here because one task instance imports several folders in
            // turn.
            this.totalSize = this.protectedSizeLB = this.newSizeComp = this.newSizeUnc = this.patchCompSize = this.patchBaseSize = this.patchNewSize = this.patchSize = 0;
            this.smallFileCount = this.logicalFileCount = this.physicalFileCount = this.directoryCount = this.patchFileCount = this.fullFileCount = 0;

            var entriesToAdd = new List<BackupEntry>();

            var oldIndexStream = Renvinex.Utilities.Storage.ReadUncachedFile(oldIndexPath);
            // ByteCounterStream sits over the decrypted bytes before decompression, so
            // dataPosition tracks compressed index bytes read.
            var dataStream = new ByteCounterStream(oldIndexStream.DecryptWithBlowfishCBC(userKey).Buffer(false, 0x10000), false)
            {
                OnProgress = s => this.dataPosition = s.BytesRead
            };
            var indexStream = Renvinex.Utilities.Storage.CreateUncachedFile(newTmpPath).EncryptWithAesCBC(this.dataKey).Buffer(false, 0x10000);

            StartProgress(oldIndexStream.Length);

            // The splitter pairs the decrypted source with the encrypted temp file; the final
            // CopyTo on Stream.Null passes through any bytes the entry reader left unread.
            using (var outStream = new SplitterStream(dataStream, indexStream))
            {
                using (var clientIndexDataStream = outStream.Decompress(true).Buffer(false, 0x10000))
                {
                    var logicalFileEntries = Index.GetEntriesFromClientStream(clientIndexDataStream, null, Guid.Empty, null, true).Select(metaEntry => metaEntry.Entry);

                    foreach (var indexEntry in logicalFileEntries)
                    {
                        if (this.Terminated)
                        {
                            throw new OperationCanceledException();
                        }

                        var entry = indexEntry as LogicalFileEntry;

                        // Non-logical entries are counted as directories only and are not
                        // imported.
                        if (entry != null)
                        {
                            entriesToAdd.Add(new BackupEntry(entry));

                            this.protectedSizeLB += entry.Size;

                            this.logicalFileCount++;

                            // Only physical entries carry stored data, so only their LocalSize
                            // adds to the bytes to copy.
                            if (entry is PhysicalFileEntry)
                            {
                                this.physicalFileCount++;
                                this.totalSize += entry.LocalSize;
                            }
                        }
                        else
                        {
                            this.directoryCount++;
                        }
                    }
                }

                //copy any left-over data from the index stream
                outStream.CopyTo(Stream.Null);
            }

            // Progress has counted the whole decrypted index, so this is the index's compressed
            // size for the stats event.
            this.indexFileComp = this.dataPosition;
            this.StopProgress();
            
            entriesToAdd.TrimExcess();
            // Sorting uses BackupEntry's own ordering, which fixes the order entries are handed to
            // the concurrent loop.
            entriesToAdd.Sort();

            return entriesToAdd;
        }

        /// <summary>
        /// Saves the account's backup settings and queues a backup event built from the counters of
        /// the folder just imported. Any exception is logged as a warning, so a stats failure does
        /// not fail the import.
        /// </summary>
        private void SaveBackupStats(DataIndex dataIndex, BackupInfo backupInfo)
        {
            try
            {
                this.LocalSettings.LastBackupDate = backupInfo.Date;
                this.LocalSettings.ProtectedSizeLB = this.protectedSizeLB;
                // A completed import resets the attempt count and turns the account into a plain
                // backup account with no mirror user or snapshot directory.
                this.LocalSettings.BackupAttempts = 0;

                this.LocalSettings.AccountType = "Backup";
                this.LocalSettings.MirrorUser = null;
                this.LocalSettings.SnapshotDir = null;

                this.SaveLocalSettings();

                var args = new BackupEventArgs
                {
                    BackupType = 2,
                    BackupPrepareTime = TimeSpan.FromSeconds(0),
                    BackupTime = backupInfo.Date,
                    BackupAttemptsLB = this.LocalSettings.BackupAttempts,
                    BytesRecvPerSec = base.BytesPerSec,
                    ClientAddress = CallContext.RemoteAddress,
                    ProtectedCountLB = this.logicalFileCount,
                    ProtectedFolderCountLB = this.directoryCount,
                    ProtectedSizeLB = this.protectedSizeLB,
                    NewFileCountLB = this.fullFileCount,
                    IndexFileComp = this.indexFileComp,
                    NewFileSizeCompLB = this.newSizeComp,
                    NewFileSizeUncLB = this.newSizeUnc,
                    PatchBaseSizeLB = this.patchBaseSize,
                    PatchCompSizeLB = this.patchCompSize,
                    PatchFileCountLB = this.patchFileCount,
                    PatchNewSizeLB = this.patchNewSize,
                    PatchSizeLB = this.patchSize,
                    TotReceivedSizeCompLB = this.newSizeComp + this.patchCompSize,
                    Duration = DateTime.UtcNow - this.importStartTime,
                    SmallFileCountLB = this.smallFileCount
                };

                // Client details are added only when a request was supplied.
                if(this.Request != null)
                {
                    args.ClientProductType = this.Request.Type.ToString();
                    args.ClientTitle = this.Request.Title;
                    args.ClientVersion = this.Request.Version.ToString();
                    args.ClientVmInfoOS = this.Request.JVM.OS;
                    args.ClientVmInfoProvider = this.Request.JVM.Provider;
                    args.ClientVmInfoVersion = this.Request.JVM.VersionText;
                }

                this.localSettings.SelectedCount = this.logicalFileCount;
                this.localSettings.DataSelected = this.protectedSizeLB;

                // Index-wide figures are added from the data index after the counters above.
                this.FillEventStats(dataIndex, args);

                this.ssFactory.CreateEventManager().QueueEvent(args);
            }
            catch (Exception ex)
            {
                this.LogException(LogLevel.Warn, Resources.Exception_while_saving_backup_stats_e.FormatWith(ex.Message), ex);
            }
        }

        /// <summary>
        /// Adds one data index reference per stored entry and one per duplicate inside the index's
        /// critical section, which the finally block always leaves. Example: 40 new entries and 10
        /// duplicates make 50 progress steps.
        /// </summary>
        private void AddReferencesToDataIndex(DataIndex dataIndex, Dictionary<Thumbprint, BackupEntry> entriesToAdd, List<LogicalFileEntry> duplicates, string globalDir)
        {
            var refCount = entriesToAdd.Count + duplicates.Count;

            this.SetMessageAndLog("Adding {0} file references to data index", refCount.ToString("N0"));

            dataIndex.EnterCriticalSection(true);

            try
            {

                this.StartProgress(refCount, true);

                foreach (var entry in entriesToAdd.Values)
                {
                    this.dataPosition++;

                    var instanceEntry = dataIndex.AddReference(entry.FileEntry);
                    instanceEntry.IsSmallFile = entry.IsSmallFile.GetValueOrDefault();
                    instanceEntry.VolumeId = entry.VolumeId;
                    instanceEntry.PresentOnDisk = true;

                    // Only full, non-small files are queued for export to the global store, and
                    // only when a global directory is configured.
                    if (globalDir != null && !instanceEntry.IsPatch && !instanceEntry.IsSmallFile)
                    {
                        this.filesToExport.Add(entry.HashForFileName);
                    }
                }

                // Duplicates only gain a reference; no flags are changed.
                foreach (var entry in duplicates)
                {
                    this.dataPosition++;

                    dataIndex.AddReference(entry);
                }

                this.StopProgress();
            }
            finally
            {
                dataIndex.LeaveCriticalSection(true, this);
            }
        }

        /// <summary>
        /// Prepares an empty temp folder and checks the SnapshotDir parameter. A missing, empty or
        /// nonexistent source marks the task done before throwing.
        /// </summary>
        private void InitialiseWorkingFolders()
        {
            this.importToTempDir = Formatting.CombinePaths(this.AccountDir, "Temp", "BackupsSnapShot");
            // Contents are cleared before the folder is created, so leftovers from an earlier run
            // are removed.
            FileSystem.DeleteDirectoryContents(this.importToTempDir);
            Directory.CreateDirectory(this.importToTempDir);

            // TryGetValue writes straight into the field, so importSnapshotFromDir is set here for
            // Execute.
            if (!this.taskParams.TryGetValue("SnapshotDir", out this.importSnapshotFromDir) || this.importSnapshotFromDir.IsNullOrEmpty())
            {
                this.isTaskDone = true;
                throw new Exception(Resources.Backup_snapshot_source_directory_not_set);
            }

            if (!Directory.Exists(this.importSnapshotFromDir))
            {
                this.isTaskDone = true;
                throw new Exception(Resources.Backup_snapshot_source_directory_x_does_not_exist.FormatWith(this.importSnapshotFromDir));
            }
        }
        #endregion
    }
}
