/*
 * Imports backup snapshots from a source folder into an account's storage. Execute checks the
 * encryption key and finds every ".layout" file under the source folder, then passes each one in
 * turn to ImportSnapshot. ImportSnapshot checks the layout and, inside a data-index critical
 * section, walks each index's entries; file payloads go through ScanForPayloadData, which picks
 * ImportSmallFile or ImportLargeFile by payload size. It then copies the index files into a
 * temporary folder, moves that folder into the backup directory, commits the pending references
 * and records statistics through SaveBackupStats. The counters, the shared buffers and the errors
 * builder are instance fields, so snapshots are imported strictly one after another.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Garmevan.StoragePlatform.Common.BackupClient;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Payload;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

using NLog;

using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

using static Garmevan.StoragePlatform.Common.Globals;
using SsGlobals = Garmevan.StoragePlatform.StorageServer.SSGlobals;

#pragma warning disable CA1416, IDE0059


namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
   /// <summary>
   /// Runs as a Restore activity and refuses to run alongside restore, backup or backup-cancel
   /// tasks; Execute also blocks block-backups once the base execution has started.
   /// </summary>
   public class BackupSnapshotImport : BackgroundTaskGen3
   {
      /// <summary>
      /// Set when the task object is built, so the Duration reported by SaveBackupStats also covers
      /// any wait between construction and Execute.
      /// </summary>
      private readonly DateTime    importStartTime = DateTime.UtcNow;
      /// <summary>
      /// Scratch stream for the chunk index of one payload at a time; ImportSmallFile and
      /// ImportLargeFile empty it with SetLength(0) before each use, so two imports must never
      /// overlap.
      /// </summary>
      private readonly MemoryStream chunkIndexStream  = new(65536);

      private int                  directoryCount;
      /// <summary>
      /// Hash file names of newly written full (non-patch) large files, gathered across all
      /// snapshots and queued for export once at the end of Execute.
      /// </summary>
      private List<byte[]>         filesToExport;
      private int                  fullFileCount;
      private string               importSnapshotFromDir;
      private string               importToTempDir;
      private long                 indexFileComp;
      private int                  logicalFileCount;
      private long                 newCompSize;
      private long                 newSizeUnc;
      private long                 patchBaseSize;
      private long                 patchCompSize;
      private int                  patchFileCount;
      private long                 patchNewSize;
      private long                 patchSize;
      private long                 protectedSizeLB;
      private int                  smallFileCount;
      /// <summary>
      /// Set when a payload file already exists in the destination folder; it lets Execute finish
      /// without the "no snapshots found" error even if nothing new was imported.
      /// </summary>
      private bool                 snapshotAlreadyImported;
      /// <summary>
      /// Reset for each index file in ImportSnapshot, raised by ScanForPayloadData and by unchanged
      /// links with no target, and written to the BackupInfo when nonzero.
      /// </summary>
      private int                  missingCount;
      /// <summary>
      /// Rented in Execute at twice SmallFileThreshold and returned in its finally block;
      /// ImportSmallFile wraps it in a fixed-size MemoryStream, so a small file's copied data has
      /// to fit within this capacity.
      /// </summary>
      private byte[]               smallFileBuffer;
      /// <summary>
      /// Collects readable messages for the task; on a successful run Execute stores the whole text
      /// in taskParams under Resources.Errors.
      /// </summary>
      private StringBuilder        errors;

      /// <summary>
      /// Builds the task from parameters; the "AccountGuid" key must be present, or the dictionary
      /// indexer throws before Initialise runs.
      /// </summary>
      public BackupSnapshotImport(Dictionary<string, string> taskParams)
      {
         this.taskParams = taskParams;

         activityType               = ActivityType.Restore;
         LogContext["color"]        = BaseSettings.BackupColor;

         ProhibitedConcurrentTasks.Add(ActivityType.Restore);
         ProhibitedConcurrentTasks.Add(ActivityType.Backup);
         ProhibitedConcurrentTasks.Add(ActivityType.BackupCancel);

         Initialise(taskParams["AccountGuid"]);
      }

      /// <summary>
      /// Builds the task from a saved task file through the base constructor; unlike the other
      /// constructor, it doesn't call Initialise here.
      /// </summary>
      public BackupSnapshotImport(FileStream taskFile) : base(taskFile)
      {
         activityType               = ActivityType.Restore;
         LogContext["color"]        = BaseSettings.BackupColor;

         ProhibitedConcurrentTasks.Add(ActivityType.Restore);
         ProhibitedConcurrentTasks.Add(ActivityType.Backup);
         ProhibitedConcurrentTasks.Add(ActivityType.BackupCancel);
      }

      /// <summary>
      /// Optional; when set, SaveBackupStats copies the client's type, title, version and JVM
      /// details into the queued event.
      /// </summary>
      public          IClientRequest? Request { private get; set; }

      public override string          GetTaskDescription() => Resources.Backup_Snapshot_Import;

      public override void Execute()
      {
         // Created first because InitialiseWorkingFolders already appends to it when the source
         // folder is missing.
         errors = new StringBuilder();

         // Clears the temporary folder and reads SnapshotDir; a missing setting throws before
         // base.Execute runs.
         InitialiseWorkingFolders();

         if(dataKey == null)
         {
            byte[] key;

            // With no data key loaded, the cache is looked up by the hex SHA-1 hash of the account
            // GUID. A missing key, or one that fails CheckDataKey, ends Execute quietly with a
            // message and leaves isTaskDone unset.
            SsGlobals.DataKeyCache.TryGetValue(AccountGuid.ToSHA1Hash().ToHex(), out key);
            if(key == null || !CheckDataKey(key))
            {
               TaskMessage = @"Encryption key not available, retry later.";
               LogDebug(TaskMessage);
               return;
            }
         }

         base.Execute();
         // Added only after base.Execute, so the block-backup restriction applies from this point
         // onward.
         ProhibitedConcurrentTasks.Add(ActivityType.BlockBackup);

         // The buffer is returned in the finally block below, even when an import throws.
         smallFileBuffer = BufferManager.TakeBuffer((int) (SmallFileThreshold * 2));
         try
         {

         // Sources inside the configured import folder are always deleted after import; any other
         // folder is deleted only when the DeleteSnapshot parameter is true.
         var mustDeleteFiles = importSnapshotFromDir.StartsWith(SsGlobals.Settings.SnapshotImportFolder);

         var imports   = 0;
         // Layout files at any depth are imported in file-name order; each one's folder is treated
         // as one snapshot.
         var snapshots = Storage.FileSystem.GetEntries(importSnapshotFromDir, default, SearchOption.AllDirectories)
                                         .Where(file => file.ExtensionIs(@".layout")).OrderBy(file => file.Name).Select(file => file.FullPath).ToArray();

         // Must exist before any ImportSnapshot call, because ImportLargeFile adds to it.
         filesToExport =  new();
         LogInfo(@"Found {0} to import", snapshots.Length.QuantStr(@"backup"));

         for(var i = 0; i < snapshots.Length; i++)
         {
            var postMsg = string.Empty;
            // The prefix is added only for more than one snapshot; with 3 layouts, the second one
            // logs " (Backup 2/3)".
            if(snapshots.Length > 1)
            {
               MessagePrefix = Resources.Backup_x_of_y.FormatWith(i + 1, snapshots.Length);
               postMsg     = $" (Backup {i + 1}/{snapshots.Length})";
            }

            // False means the snapshot was already imported or had no index files; an exception
            // from any snapshot stops the remaining ones.
            if(ImportSnapshot(snapshots[i], mustDeleteFiles, postMsg))
               imports += 1;
         }

         if(filesToExport.Count > 0)
            QueueExportToGlobal(filesToExport);

         message = Resources.Deleting_temporary_files;
         // Each imported snapshot folder has already been moved out, so this removes only
         // leftovers.
         Storage.FileSystem.DeleteDirectory(importToTempDir);

         // Fails only if nothing was imported and nothing was found already imported; rerunning
         // over snapshots that were imported before therefore succeeds.
         if(imports == 0 && !snapshotAlreadyImported)
         {
            LogError(Resources.Snapshot_backups_should_be_copied_to_one_or_more_folders_with_names_in_the_format, importSnapshotFromDir);
            var msg = string.Format(Resources.There_were_no_snapshot_backups_found_in_x, importSnapshotFromDir);
            errors.AppendLine(msg);
            throw new ApplicationException(msg);
         }

         // Backups are enabled and saved to the account settings file before the enable event is
         // queued.
         accountSettings.BackupEnabled = true;
         accountSettings.SaveToFile(accountSettings.FileName);
         LogInfo(@"Account has been enabled for backups");

         ssFactory.CreateEventManager().QueueEvent(new AccountEnableEventArgs
                                                   {
                                                      AccountGuid   = AccountGuid, AccountId = accountSettings?.AccountId, GroupId = accountSettings?.GroupId,
                                                      BackupEnabled = true,
                                                   });

         // Marked done before cleanup and footprint queueing; CleanUp reports its own failures
         // only as warnings.
         isTaskDone = true;

         // A missing or non-boolean DeleteSnapshot value leaves force false.
         bool.TryParse(taskParams.GetValueOrDefault(Resources.DeleteSnapshot, false).ToString(), out var force);
         CleanUp(mustDeleteFiles || force);

         QueueCalculateOnDiskFootprint();

         // Reached only on success; if an exception propagates, the collected errors are not
         // stored here.
         taskParams[Resources.Errors] = errors.ToString();
         }
         finally
         {
            BufferManager.ReturnBuffer(ref smallFileBuffer);
         }
      }

      /// <summary>
      /// Deletes the source folder when asked, then prunes empty folders under the account's folder
      /// in the import root; failures are logged and appended to errors but never thrown.
      /// </summary>
      private void CleanUp(bool mustDeleteFiles)
      {
         if(mustDeleteFiles)
         {
            try
            {
               LogInfo(@"Deleting contents from default import folder");
               Storage.FileSystem.DeleteDirectory(importSnapshotFromDir);
            }
            catch(Exception)
            {
               var msg = @"Could not delete directory " + importSnapshotFromDir;
               errors.AppendLine(msg);
               LogWarn(msg);
            }
         }

         try
         {
            // Reassigns the field, so from here on it points at the account's folder in the import
            // root rather than at the source folder.
            importSnapshotFromDir = Formatting.CombinePath(SsGlobals.Settings.SnapshotImportFolder, accountSettings.AccountGuid);
            if(Directory.Exists(importSnapshotFromDir))
               Storage.FileSystem.DeleteEmptyDirectories(importSnapshotFromDir);
         }
         catch(Exception)
         {
            var msg = @"Could not delete directory " + importSnapshotFromDir;
            errors.AppendLine(msg);
            LogWarn(msg);
         }
      }

      /// <summary>
      /// Returns true for an imported snapshot, and false when it was already imported or lists no
      /// indexes. Throws on an account mismatch, a key table that won't unlock, missing files, or
      /// cancellation.
      /// </summary>
      private bool ImportSnapshot(string layoutFile, bool mustDeleteFiles, string postMsg)
      {
         var backupSourceDir = Path.GetDirectoryName(layoutFile);

         // The layout is opened with the account's data key; its key table then gives the key for
         // the indexes and payload indexes.
         var layout = new BackupLayout(layoutFile, new[] { dataKey });
         // The layout's account GUID must equal the task's account GUID, otherwise the snapshot is
         // rejected before anything is written.
         if(layout.AccountGuid != new Guid(AccountGuid))
         {
            var msg = $@"Snapshot account {layout.AccountGuid} does not match target account {AccountGuid}";
            errors.AppendLine(msg);
            throw new InvalidDataException(msg);
         }

         var indexKeys = layout.KeyTable.Key;
         if(indexKeys == null)
         {
            var msg = @"The key table could not be unlocked";
            errors.AppendLine(msg);
            throw new InvalidDataException(msg);
         }

         // Counters and sizes are kept per snapshot, for its running totals and statistics.
         fullFileCount = patchFileCount = logicalFileCount = directoryCount = smallFileCount = 0;
         // These totals belong to one snapshot and feed AdjustRunningTotals and SaveBackupStats
         // after its import.
         newCompSize = newSizeUnc = patchBaseSize = patchCompSize = patchNewSize = patchSize = protectedSizeLB = 0;

         var indexFilePaths        = new List<string>();
         var payloadIndexFilePaths = new List<string>();

         // Progress size is the total of ".pc" and ".index" files in the snapshot folder only, not
         // in subfolders.
         var payloadFileComp = Storage.FileSystem.GetEntries(backupSourceDir, default, SearchOption.TopDirectoryOnly)
                                               .Where(file => file.ExtensionIs(@".pc")).Sum(file => file.Size);
         indexFileComp = Storage.FileSystem.GetEntries(backupSourceDir, default, SearchOption.TopDirectoryOnly)
                                         .Where(file => file.ExtensionIs(@".index")).Sum(file => file.Size);

         // Every mount entry needs both its ".index" and ".pi" file; one missing file throws
         // before anything is copied or referenced.
         foreach(var entry in layout.MountTable)
         {
            var indexFile = Path.Combine(backupSourceDir, entry.IndexId + @".index");
            var payloadIndexFile = Path.Combine(backupSourceDir, entry.IndexId + @".pi");

            if(!File.Exists(indexFile))
            {
               var msg = @"Could not find required index file: " + indexFile;
               errors.AppendLine(msg);
               throw new FileNotFoundException(@"Could not find required index file", indexFile);
            }

            if(!File.Exists(payloadIndexFile))
            {
               var msg = @"Could not find required payload index file: " + payloadIndexFile;
               errors.AppendLine(msg);
               throw new FileNotFoundException(@"Could not find required payload index file", payloadIndexFile);
            }

            indexFilePaths.Add(indexFile);
            payloadIndexFilePaths.Add(payloadIndexFile);
         }

         LogInfo(Resources.Starting_import__Source_directory_x, backupSourceDir);
         // The temporary folder is named after the backup date and only becomes live through the
         // Directory.Move below.
         var importFolderTemp = Formatting.CombinePath(importToTempDir, layout.BackupDate.ToFileName());
         Directory.CreateDirectory(importFolderTemp);
         // BackupInfo is built from the temporary folder; its FileName names the final folder
         // inside BackupDir.
         var backupInfo = new BackupInfo(Storage.FileSystem.GetEntry(importFolderTemp), true);

         var dataDir = GlobalDataDir;
         var layoutFileDestPath = Formatting.CombinePath(importFolderTemp, Path.GetFileName(layoutFile));
         // The copy saved next to the imported files carries the key table with the account's data
         // key added.
         layout.KeyTable.AddEncryptedKey(dataKey);
         using(var destLayoutStream = Storage.CreateFile(layoutFileDestPath))
            layout.SaveToStream(destLayoutStream);

         LogDebug("Saved layout file from {0} to {1}", layoutFile, layoutFileDestPath);

         var outputSnapshotFile = Formatting.CombinePath(BackupDir, backupInfo.FileName);
         using(var dataIndex = GetValidDataIndex(nameof(BackupSnapshotImport)))
         {
            // Every exit path goes through the finally below, which either commits or rolls back
            // the data index.
            dataIndex.EnterCriticalSection(false);
            try
            {
               Logger.Trace(@"Clear any pending references from DataIndex");
               // Clears leftover pending references, so the later commit covers only references
               // added by this import.
               dataIndex.ClearPendingReferences();

               // Phase one advances by index bytes read and by payload bytes copied; duplicates
               // and missing patch bases shrink the total instead.
               StartProgress(payloadFileComp + indexFileComp, false);

               var logMsg = $@"Importing {(payloadFileComp + indexFileComp).ToSizeString(true, default)}" + postMsg;
               LogInfo(logMsg);

               // Despite its name, the loop variable holds the ".index" path; its ".pi" sibling is
               // derived from it.
               foreach(var payloadFile in indexFilePaths)
               {
                  var payloadIndexFile = Path.ChangeExtension(payloadFile, @".pi");
                  if(!File.Exists(payloadIndexFile))
                  {
                     logMsg = string.Format(Resources.Could_not_find_x_file_in_y, payloadIndexFile, backupSourceDir);
                     errors.AppendLine(logMsg);
                     LogError(logMsg);
                     throw new FileNotFoundException(@"Could not find payload index file", payloadIndexFile);
                  }

                  var finalSourceDir = Formatting.CombinePath(BackupDir, backupInfo.FileName);
                  outputSnapshotFile = outputSnapshotFile == string.Empty
                     ? finalSourceDir
                     : outputSnapshotFile;

                  if(outputSnapshotFile != finalSourceDir)
                  {
                     logMsg = @"Cannot import different snapshot backup files within the same folder. " +
                              Path.GetDirectoryName(outputSnapshotFile) + @" and " + Path.GetDirectoryName(finalSourceDir);
                     errors.AppendLine(logMsg);
                     throw new InvalidDataException(logMsg);
                  }

                  var finalPayloadFile = Formatting.CombinePath(finalSourceDir, Path.GetFileName(payloadFile));
                  // An existing payload file in the final folder means the snapshot was imported
                  // before. The return runs the finally, which leaves the critical section without
                  // rollback unless the task was terminated.
                  if(File.Exists(finalPayloadFile))
                  {
                     snapshotAlreadyImported = true;
                     LogWarn(Resources.The_Backup_Snapshot_has_already_been_imported);
                     errors.AppendLine(Resources.The_Backup_Snapshot_has_already_been_imported);
                     return false;
                  }

                  var lastRead = 0L;
                  // The callback reports cumulative bytes read; lastRead turns them into deltas,
                  // so 4096 then 10240 advance progress by 4096 and 6144.
                  var entries = Index.GetEntriesFromClientIndex(payloadFile, layout, true, false, false, false, null,
                                                                (read, totalSize) =>
                                                                {
                                                                   AdvancePositionThreadSafe(read - lastRead);
                                                                   lastRead = read;
                                                                }).Select(metaEntry => metaEntry.Entry);

                  var         importedEntryCount = 0;
                  missingCount = 0;
                  // Opened with the unlocked key table key; its entries are looked up by item ID
                  // in ScanForPayloadData.
                  using(var payloadIndex = new PayloadIndex(payloadIndexFile, indexKeys, true, true))
                  {
                     foreach(var indexEntry in entries)
                     {
                        // Null entries are skipped and not counted as imported.
                        if(indexEntry == null)
                           continue;

                        importedEntryCount++;

                        // Cancellation throws inside the try, so the catch marks errors and the
                        // finally rolls the data index back.
                        if(Terminated)
                           throw new OperationCanceledException();

                        switch(indexEntry)
                        {
                           case LogicalFileEntry fileEntry :
                              // Protected size and count cover every logical file, including ones
                              // that later turn out to be missing.
                              protectedSizeLB += fileEntry.Size;
                              logicalFileCount++;

                              InstanceEntry? di;
                              switch(fileEntry.EntryType)
                              {
                                 // New and patched files are always scanned for payload data.
                                 case IndexEntryType.FileNew :
                                 case IndexEntryType.FilePatch :
                                    ScanForPayloadData(dataIndex, payloadIndex, fileEntry, dataDir);
                                    break;
                                 case IndexEntryType.FileUnchanged :
                                 {
                                    // Unchanged files are first linked to an entry already stored;
                                    // on a null result, files whose state isn't None are imported
                                    // from payload data, and the others are counted as missing.
                                    di = dataIndex.AddUnchangedReference(fileEntry.Thumbprint, false, true);
                                    if(di == null)
                                    {
                                       if(fileEntry.State != IndexEntryState.None)
                                       {
                                          ScanForPayloadData(dataIndex, payloadIndex, fileEntry, dataDir);
                                       }
                                       else
                                       {
                                          LogWarn(Resources.Unable_to_import_link_to_non_existent_file_x, fileEntry.Thumbprint.GetFileName());
                                          missingCount++;
                                       }
                                    }

                                    break;
                                 }
                              }

                              message = $@"Imported {logicalFileCount:N0} files";
                              break;
                           // Directories are only counted, for the ProtectedFolderCountLB
                           // statistic.
                           case DirectoryEntry :
                              directoryCount++;
                              break;
                        }
                     }

                     if(missingCount > 0)
                     {
                        LogWarn(@"There were {0} missing files for {1}", missingCount, Path.GetFileName(payloadFile));
                        // Missing counts are recorded per payload index GUID, once for each index
                        // file that had any.
                        backupInfo.SetMissingEntryCount(payloadIndex.Guid, missingCount);
                     }
                  }

                  LogTrace(@"Found {0} index entries in {1}", importedEntryCount, payloadFile);
               }

               StopProgress();

               // The second phase measures progress against the index file sizes alone, fed by the
               // ByteCounterStream below.
               StartProgress(indexFileComp, false);
               for(var j = 0; j < indexFilePaths.Count; j++)
               {
                  var importFileItem = indexFilePaths[j];
                  message = $@"Importing index {j + 1} of {indexFilePaths.Count}";
                  var indexFileSourcePath = Formatting.CombinePath(importFolderTemp, Path.GetFileName(importFileItem));
                  LogDebug(@"Copying source Index file {0} to temporary location {1}", importFileItem, indexFileSourcePath);
                  using(var destStream = Storage.CreateFile(indexFileSourcePath))
                  {
                     using var st = new ByteCounterStream(Storage.ReadFile(importFileItem, FileShare.ReadWrite).AsyncRead(false, -1, false), false)
                                   {
                                      OnProgress = UpdateProgressUsingDeltas,
                                   };
                     // Copies the index into the temporary folder through CopyIndexStream, passing
                     // the key table key.
                     Index.CopyIndexStream(st, indexKeys, destStream);
                  }
               }

               StopProgress();

               LogDebug(@"Make temporary snapshot files live: {0}", outputSnapshotFile);
               // Files become live before the references are committed; if the move throws, the
               // catch and finally roll the references back.
               Directory.Move(importFolderTemp, outputSnapshotFile);

               dataIndex.CommitPendingReferences();

               // Full and patch files are added together: file count, uncompressed size and stored
               // size.
               dataIndex.AdjustRunningTotals(fullFileCount + patchFileCount, newSizeUnc + patchNewSize, newCompSize + patchCompSize);

               SaveBackupStats(dataIndex, backupInfo);
            }
            catch(Exception)
            {
               // Marks the task as failed so the finally rolls back, then rethrows to abort the
               // whole Execute.
               EncounteredErrors = true;
               throw;
            }
            finally
            {
               // Rollback happens on cancellation or on an error flagged at any point in the task,
               // not only in this snapshot.
               if(Terminated || EncounteredErrors)
                  dataIndex.LeaveCriticalSectionWithRollBack(false, null);
               else
                  dataIndex.LeaveCriticalSection(true, this);
            }
         }

         // Checked after the critical section; a layout whose mount table lists no indexes returns
         // false and doesn't count as an import.
         if(indexFilePaths.Count == 0)
         {
            var msg = string.Format(Resources.Could_not_find_any_index_files_in_x, backupSourceDir);
            LogWarn(msg);
            errors.AppendLine(msg);
            return false;
         }

         if(mustDeleteFiles)
         {
            try
            {
               // Each snapshot folder is deleted right after its own import; only IOException is
               // caught here, and other exceptions propagate.
               Storage.FileSystem.DeleteDirectory(backupSourceDir);
            }
            catch(IOException)
            {
               var msg = @"Could not delete Snapshot files";
               LogError(msg);

               errors.AppendLine(msg);
            }
         }

         return true;
      }

      /// <summary>
      /// Adds a reference for one file and imports its payload unless it is a duplicate, missing,
      /// or a patch without its base on disk. Stats are updated only for imported payloads.
      /// </summary>
      private void ScanForPayloadData(DataIndex dataIndex, PayloadIndex payloadIndex, LogicalFileEntry fileEntry, string globalDir)
      {
         var thumbprint    = fileEntry.Thumbprint;
         // A null payload entry means the payload index has nothing for this item ID, so the file
         // is counted as missing.
         var payloadEntry  = payloadIndex.GetPayloadEntry(fileEntry.ItemId);

         if(payloadEntry == null)
         {
            LogWarn(Resources.Unable_to_import_file_x_e, thumbprint, @"No payload data found; end of file reached");
            missingCount += 1;
            return;
         }

         LogTrace(@"Found matching payload entry ({0}) for file = {1}", payloadEntry, fileEntry);

         // A non-null result means the thumbprint is already stored. The new reference is enough,
         // and the progress total shrinks by the skipped stream length so progress can still reach
         // its end.
         if(dataIndex.AddReference(fileEntry.Thumbprint, 1, 0, 0, Thumbprint.Empty, false, false, true) != null)
         {
            LogTrace(@"Discarding duplicate file {0}", fileEntry);

            if(payloadEntry.Type != PayloadEntryType.Missing)
               total -= payloadEntry.ChunkStreamLength;

            fileEntry = null;
         }
         else
         {
            // A Missing payload carries no data; it is counted and skipped without touching the
            // progress total.
            if(payloadEntry.Type == PayloadEntryType.Missing)
            {
               LogWarn(Resources.Unable_to_import_x_y, thumbprint, @"Marked as 'missing' in payload container");
               missingCount += 1;
               fileEntry = null;
            }
            else if(payloadEntry.Type == PayloadEntryType.Patch)
            {
               // A patch can be applied only if its base entry exists and is present on disk;
               // otherwise it is counted missing and its bytes are removed from the progress
               // total.
               var prePatchEntry = dataIndex.GetEntry(payloadEntry.PrePatchThumbprint);
               if(prePatchEntry == null || !prePatchEntry.PresentOnDisk)
               {
                  LogWarn(Resources.Unable_to_import_patch_e, @"Base file is missing");
                  missingCount += 1;
                  total        -= payloadEntry.ChunkStreamLength;
                  fileEntry     = null;
               }
               else
               {
                  // The clone as PatchFileEntry holds the base thumbprint, which the Patch
                  // statistics case below casts to and reads.
                  var updatedEntry = fileEntry.CloneTo<PatchFileEntry>();
                  updatedEntry.PrePatchThumbprint = prePatchEntry.Thumbprint;
                  fileEntry                       = updatedEntry;

                  LogTrace(@"Updated file entry with patch info: {0}", fileEntry);
               }
            }
         }

         if(fileEntry == null) 
            return;

         LogTrace(@"Importing payload entry {0} for {1}", payloadEntry, fileEntry);

         // The threshold is inclusive: a stream length exactly equal to SmallFileThreshold takes
         // the small-file path.
         var smallFile = payloadEntry.ChunkStreamLength <= SmallFileThreshold;
         if(smallFile)
            ImportSmallFile(payloadEntry, dataIndex, fileEntry);
         else
            ImportLargeFile(payloadEntry, dataIndex, fileEntry, globalDir);

         // Only Full and Patch payloads reach this switch, because Missing payloads were cleared
         // above.
         switch(payloadEntry.Type)
         {
            case PayloadEntryType.Full :
               fullFileCount++;
               newSizeUnc += fileEntry.Size;
               newCompSize += fileEntry.LocalSize;
               break;
            case PayloadEntryType.Patch :
               var patchEntry = (PatchFileEntry) fileEntry;
               patchFileCount++;
               patchCompSize += fileEntry.LocalSize;
               patchBaseSize += patchEntry.PrePatchThumbprint.Size;
               patchNewSize  += fileEntry.Size;
               patchSize     += patchEntry.PatchSize;
               break;
         }
      }

      private void ImportSmallFile(DataPayloadEntry payloadEntry, DataIndex dataIndex, LogicalFileEntry fileEntry)
      {
         // A null-safe pre-patch thumbprint for this entry, passed to AppendSmallFile along with
         // the file's own thumbprint.
         var thePreThumbprint = fileEntry.GetPrePatchThumbprint();
         var           theStream = payloadEntry.Stream;
         // Wraps the shared buffer in a writable MemoryStream of fixed capacity; its Length is
         // reset just below.
         var memStreamOut = new MemoryStream(smallFileBuffer, 0, smallFileBuffer.Length, true, true);

         // Both streams are shared across files, so they are emptied before each copy.
         memStreamOut.SetLength(0);
         chunkIndexStream.SetLength(0);

         // Progress moves by how far the payload stream moved, not by the length of the copied
         // output.
         var initPosition = theStream.Position;
         // Copies the payload into memory and its chunk index into chunkIndexStream, using the
         // payload's own key.
         ChunkedDecompressionStreamGen3.VerifyAndCopyStream(payloadEntry.Key, theStream, memStreamOut, chunkIndexStream);
         AdvancePositionThreadSafe(theStream.Position - initPosition);

         // Both streams are rewound so AppendSmallFile reads them from the start.
         memStreamOut.Position = 0;
         chunkIndexStream.Position = 0;
         var dataFile = DataFileGen3.AppendSmallFile(dataIndex, fileEntry.Thumbprint, thePreThumbprint, payloadEntry.Key,
                                                     memStreamOut, chunkIndexStream, CancellationTokenSource.Token);

         var fileEntryResult = Backup.AddFileToDataIndex(dataFile, dataIndex);
         LogTrace(@"Imported {0}", fileEntryResult);

         smallFileCount++;
      }

      /// <summary>
      /// Reuses a file already in the data folder (hard-linked from globalDir when possible);
      /// otherwise writes a ".tmp" file, references it, queues it for export if it is not a patch,
      /// and moves it into place.
      /// </summary>
      private void ImportLargeFile(DataPayloadEntry payloadEntry, DataIndex dataIndex, LogicalFileEntry fileEntry, string globalDir)
      {
         var fileEntryThumbprint = fileEntry.Thumbprint;
         DataFileGen3 dataFile = null;

         try
         {
            var reusedFile = false;
            var fileEntryFileName = fileEntryThumbprint.GetFileName();
            var mySpaceFilePath = Formatting.CombinePath(DataDir, fileEntryFileName);

            //#897 Check if the block of data has already been imported
            if(globalDir != null)
            {
               var globalSpaceFilePath = Formatting.CombinePath(globalDir, fileEntryFileName);
               // A successful hard link from globalDir puts the file at the local path, so the
               // Exists check below takes the reuse path.
               if(Storage.FileSystem.CreateHardLink(globalSpaceFilePath, mySpaceFilePath))
                  LogTrace(@"Imported existing SIS file {0} to {1}", globalSpaceFilePath, mySpaceFilePath);
            }

            // An existing local file is opened for reading and referenced only; the method then
            // returns before any export or move.
            if(Storage.FileSystem.Exists(mySpaceFilePath))
            {
               LogTrace(@"Re-using existing local file {0}", mySpaceFilePath);

               dataFile = new DataFileGen3(DataDir, dataKey, fileEntryThumbprint, false, CryptoStreamMode.Read, CancellationTokenSource.Token);
               dataFile.Open();
               reusedFile = true;
            }
            else
            {
               LogTrace(@"No existing local file {0}", mySpaceFilePath);
            }

            if(dataFile == null)
            {
               // Emptied here because the new DataFileGen3 takes this shared stream as its chunk
               // index.
               chunkIndexStream.SetLength(0);

               // The file is written under a ".tmp" suffix with the payload's key and pre-patch
               // thumbprint, and renamed to its final path only after AddFileToDataIndex.
               dataFile = new DataFileGen3(
                              DataDir,
                              dataKey,
                              fileEntry.Thumbprint,
                              false,
                              CryptoStreamMode.Write,
                              CancellationTokenSource.Token
                           )
                          {
                             PrePatchThumbprint = fileEntry.GetPrePatchThumbprint(),
                             CustomEncryptionKey = payloadEntry.Key,
                             PathSuffix = @".tmp",
                             ChunkIndexStream = chunkIndexStream
                          };

               // The using declaration disposes the stream when the enclosing if block ends, which
               // is before AddFileToDataIndex runs.
               using var outStream = dataFile.GetDataStreamForWriting();
               {
                  // Starts from the stream's current position, so progress counts only this
                  // entry's bytes.
                  var         lastRead = payloadEntry.Stream.Position;

                  ChunkedDecompressionStreamGen3.VerifyAndCopyStream(
                     payloadEntry.Key, payloadEntry.Stream, outStream, chunkIndexStream,
                     chunkInfo =>
                     {
                        var position = payloadEntry.Stream.Position;
                        AdvancePositionThreadSafe(position - lastRead);
                        lastRead = position;
                     });
               }
            }

            // References the file in the data index; a reused file stops here, and the finally
            // disposes it.
            var result = Backup.AddFileToDataIndex(dataFile, dataIndex);
            if(reusedFile)
               return;

            // Disposed before the move so the ".tmp" file is closed; the finally's second
            // DisposeChain runs as well.
            dataFile.DisposeChain();

            // Only newly written full files are queued for export, and only when a global folder
            // was given.
            if(globalDir != null && !dataFile.IsPatch)
               filesToExport.Add(dataFile.HashForFileName);

            Storage.MoveFile(dataFile.Path, mySpaceFilePath);

            LogTrace(@"Imported {0}", result);
         }
         finally
         {
            dataFile?.DisposeChain();
         }
      }

      /// <summary>
      /// Writes the snapshot's statistics to the local settings and queues a BackupEventArgs. Any
      /// exception is logged as a warning and appended to errors, so a stats failure never fails
      /// the import.
      /// </summary>
      private void SaveBackupStats(DataIndex dataIndex, BackupInfo backupInfo)
      {
         try
         {
            LocalSettings.LastBackupDate = backupInfo.Date;
            LocalSettings.ProtectedSizeLB = protectedSizeLB;
            // Set before the event is built, so BackupAttemptsLB is always reported as 0.
            LocalSettings.BackupAttempts = 0;
            LocalSettings.AccountType = @"Backup";
            LocalSettings.MirrorUser = null;
            LocalSettings.SnapshotDir = null;
            SaveLocalSettings();

            var eventArgs = new BackupEventArgs
                            {
                               BackupType              = (int) BackupType.Snapshot,
                               BackupPrepareTime       = TimeSpan.FromSeconds(0),
                               BackupTime              = backupInfo.Date,
                               BackupAttemptsLB        = LocalSettings.BackupAttempts,
                               BytesRecvPerSec         = BytesPerSec,
                               ClientAddress           = CallContext.RemoteAddress,
                               ProtectedCountLB        = logicalFileCount,
                               ProtectedFolderCountLB  = directoryCount,
                               ProtectedSizeLB         = protectedSizeLB,
                               NewFileCountLB          = fullFileCount,
                               IndexFileComp           = indexFileComp,
                               NewFileSizeCompLB       = newCompSize,
                               NewFileSizeUncLB        = newSizeUnc,
                               PatchBaseSizeLB         = patchBaseSize,
                               PatchCompSizeLB         = patchCompSize,
                               PatchFileCountLB        = patchFileCount,
                               PatchNewSizeLB          = patchNewSize,
                               PatchSizeLB             = patchSize,
                               TotReceivedSizeCompLB   = newCompSize + patchCompSize,
                               Duration                = DateTime.UtcNow - importStartTime,
                               SmallFileCountLB        = smallFileCount
                            };

            if(Request != null)
            {
               eventArgs.ClientProductType  = Request.Type.ToString();
               eventArgs.ClientTitle        = Request.Title;
               eventArgs.ClientVersion      = Request.Version.ToString();
               eventArgs.ClientVmInfoOS     = Request.JVM.OS;
               eventArgs.ClientVmInfoProvider = Request.JVM.Provider;
               eventArgs.ClientVmInfoVersion  = Request.JVM.VersionText;
            }

            // Selection figures reuse this snapshot's logical file count and protected size.
            localSettings.SelectedCount = logicalFileCount;
            localSettings.DataSelected = protectedSizeLB;

            // FillEventStats adds the data index's figures to the event before it is queued.
            FillEventStats(dataIndex, eventArgs);
            ssFactory.CreateEventManager().QueueEvent(eventArgs);
         }
         catch(Exception ex)
         {
            var errorMessage = string.Format(Resources.Exception_while_saving_backup_stats_e, ex.Message);
            errors.AppendLine(errorMessage);
            LogException(LogLevel.Warn, errorMessage, ex);
         }
      }

      private void InitialiseWorkingFolders()
      {
         // The temporary root is AccountDir\Temp\BackupsSnapShot; its contents are removed on
         // every run, so leftovers from an interrupted import don't survive.
         importToTempDir = Formatting.CombinePaths(AccountDir, @"Temp", @"BackupsSnapShot");
         Storage.FileSystem.DeleteDirectoryContents(importToTempDir);
         Directory.CreateDirectory(importToTempDir);

         // A missing or empty SnapshotDir marks the task done before throwing.
         if(!taskParams.TryGetValue(@"SnapshotDir", out importSnapshotFromDir) || importSnapshotFromDir.IsNullOrEmpty())
         {
            isTaskDone = true;
            throw new Exception(Resources.Backup_snapshot_source_directory_not_set);
         }

         // A missing source folder also marks the task done; its message is added to errors before
         // the throw.
         if(!Directory.Exists(importSnapshotFromDir))
         {
            isTaskDone = true;
            var msg = Resources.Backup_snapshot_source_directory_x_does_not_exist.FormatWith(importSnapshotFromDir);
            errors.AppendLine(msg);
            throw new Exception(msg);
         }
      }
   }
}
