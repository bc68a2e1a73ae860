/*
 * Records a data-erasure request against an account's backups and reports what it marked. Execute
 * runs AddErasures, which goes through each backup and mount in the request. For each mount it
 * appends a DataErasure of item-id ranges to the backup layout, saves the layout, and then walks
 * the mount's index to add one result item per erased id. Finalise then writes the collected
 * dtoErasureResult to an encrypted, compressed file, queues a RollUp task and sends a completion
 * event carrying that file's bytes. The fields currentEntry and currentFileEntryItemId keep a
 * forward-only cursor over the index between GetNextFileEntry calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.DataTransferObjects.DataErasure;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Newtonsoft.Json.Serialization;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks
{
    public class DataErasureTask : BackgroundTask
    {
        /// <summary>
        /// Set only after base.Execute returns, so later Execute calls return at once.
        /// </summary>
        internal bool loggedIn;

        /// <summary>
        /// Set by Terminate when the task is also removed from the queue.
        /// </summary>
        internal bool cancelled;

        /// <summary>
        /// Null when the task file had no DataErasureFiles parameter; such a task is marked
        /// Terminated in its constructor.
        /// </summary>
        private readonly dtoFileErasures request;
        /// <summary>
        /// Built by AddErasures; Finalise writes it to disk only when it is not null.
        /// </summary>
        private dtoErasureResult result;
        private string resultPath;
        /// <summary>
        /// An index entry read past the requested id and held for a later GetNextFileEntry call;
        /// AddFileResults clears it for each mount.
        /// </summary>
        private IndexMetaEntry currentEntry;

        /// <summary>
        /// The Logger name associated with this instance of the class.
        /// </summary>
        protected override string LoggerName => "DeleteDataTask";

        /// <summary>
        /// Built once and cached, e.g. AccountDir\Erasures\{ErasureId}_{ServerGuid}.erasure; the
        /// server guid keeps the names distinct per server for the same erasure.
        /// </summary>
        private string ResultPath => resultPath ?? (resultPath = Formatting.CombinePaths(AccountDir, "Erasures", $"{request.ErasureId}_{SSGlobals.Settings.ServerGuid}.erasure"));

        /// <summary>
        /// Initializes a new instance of the <see cref="DataErasureTask"/> class.
        /// </summary>
        /// <param name="accountGuid">The account unique identifier.</param>
        /// <param name="erasureGuid">The erasure unique identifier.</param>
        /// <param name="dataErasureFiles">The data erasure files.</param>
        public DataErasureTask(string accountGuid, Guid erasureGuid, IEnumerable<IDataErasureFile> dataErasureFiles) : this(accountGuid, erasureGuid, dataErasureFiles, SSFactory.Instance)
        {
        }

        /// <summary>
        /// Item id of currentEntry; it is read only while currentEntry is not null.
        /// </summary>
        private int currentFileEntryItemId = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataErasureTask"/> class.
        /// </summary>
        /// <param name="accountGuid">The account unique identifier.</param>
        /// <param name="erasureGuid">The erasure unique identifier.</param>
        /// <param name="dataErasureFiles">The data erasure files.</param>
        public DataErasureTask(string accountGuid, Guid erasureGuid, IEnumerable<IDataErasureFile> dataErasureFiles, ISSFactory ssFactory) : base(ssFactory)
        {
            // Must be set before InitialiseErasureTask, which initialises the task with it.
            this.accountGuid = accountGuid;
            request = new dtoFileErasures(erasureGuid, dataErasureFiles);
            InitialiseErasureTask();
        }

        private void InitialiseErasureTask()
        {
            ExclusiveTask = true; //the task must remain exclusive even after the login has changed to the target account
            Initialise(accountGuid);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataErasureTask" /> class loaded from a task file on disk.
        /// </summary>
        /// <param name="taskFile">The task file.</param>
        public DataErasureTask(FileStream taskFile) : base(taskFile)
        {
            // The request is stored as JSON in the DataErasureFiles parameter; without it the task
            // is terminated and never initialised.
            if (taskParams.TryGetValue("DataErasureFiles", out string filesStr))
            {
                request = Newtonsoft.Json.JsonConvert.DeserializeObject<dtoFileErasures>(filesStr);
                InitialiseErasureTask();
            }
            else
            {
                LogWarn($"No DataErasureFiles to process for DataErasure Task {TaskId}");
                Terminated = true;
            }
        }

        /// <summary>
        /// Executes the file delete task.
        /// </summary>
        public override void Execute()
        {
            // Repeated calls do nothing once a run has got past base.Execute.
            if (loggedIn)
            {
                return;
            }

            // The key encrypts the result file and reads the backup data, so nothing is recorded
            // without it.
            if (dataKey == null)
            {
                LogError("Unable to erase data without an encryption key");
                SkipDoneMessage = true;
                return;
            }

            base.Execute();

            // Because this follows base.Execute, an exception from base.Execute leaves the flag
            // clear.
            loggedIn = true;
            message = "Queueing Data Erasure";

            try
            {
                AddErasures();
                isTaskDone = true;
            }
            finally
            {
                // The finally block runs even when AddErasures throws; isTaskDone is then false,
                // so a partial result is saved but no roll-up or event follows. A terminated task
                // skips all of this.
                if (!Terminated)
                {
                    Finalise();
                }
            }
        }

        /// <summary>
        /// Finalises the task if successful, otherwise roll back task state
        /// </summary>
        private void Finalise()
        {
            // Any failure clears isTaskDone before rethrowing, so a task whose roll-up or event
            // failed is not reported as done.
            try
            {
                if (result != null)
                {
                    SaveResultsToFile();
                }

                if (isTaskDone)
                {
                    // The roll-up is queued before the event, and the event reads the result file
                    // written just above.
                    QueueRollUp();
                    SendCompleteEvent();
                }
            }
            catch
            {
                isTaskDone = false;
                throw;
            }
        }

        private void SaveResultsToFile()
        {
            // The using blocks are disposed inner to outer, so the writer flushes into the
            // compression stream before the file is closed.
            using (var writeFile = Storage.CreateFile(ResultPath))
            using (var compressionStream = new ChunkedCompressionStreamGen3(writeFile, dataKey))
            using (var writer = new StreamWriter(compressionStream))
            {
                var serializer = new Newtonsoft.Json.JsonSerializer();
                serializer.Serialize(writer, result);
            }
        }

        private void QueueRollUp()
        {
            // The roll-up only updates references, and its InitiatedBy text names this erasure.
            var rollUpTaskParams = new Dictionary<string, string>()
            {
                {"AccountGuid", AccountGuid},
                {"InitiatedBy", $"{nameof(DataErasureTask)} for Deletion Request {request.ErasureId}" },
                {"OnlyUpdateReferences", true.ToInvariantString()}
            };
            try
            {
                LogInfo("Queuing a RollUp task to clean up the data");
                ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.RollUp, accountGuid, rollUpTaskParams);
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so Finalise clears isTaskDone and no completion event
                // is sent.
                LogException(LogLevel.Warn, "Could not queue a RollUp task to clean up the data", ex);
                throw;
            }
        }

        internal void AddErasures()
        {
            IAccountManager accountManager = ssFactory.CreateAccountManager();
            string accountDir = accountManager.GetAccountDirectory(accountGuid);
            string backupsDir = Formatting.CombinePath(accountDir, "Backups");
            string serverGuid = SSGlobals.Settings.ServerGuid;

            // erasures should come to home servers directly, so the erasure task will wind up here on the home server. If its account mover finished before we do, the account will even be out of exclusive lock
            var serverType = serverGuid.SameText(AccountSettings.HomeServerGuid) ? PresetServerType.HomeServer : PresetServerType.VirtualBackup;

            // The result is created before any backup is processed, so the result file lists every
            // backup and mount that was attempted, including the failed ones.
            result = new dtoErasureResult(request.ErasureId, accountGuid, serverGuid, serverType, request);

            foreach (dtoFileErasure erasure in request.Erasures)
            {
                // Erasures for any other account are logged and skipped rather than failing the
                // task.
                if (!accountGuid.Equals(erasure.AccountId))
                {
                    LogWarn("This task cannot delete data for Account {0} in the Deletion Request {1}", erasure.AccountId, request.ErasureId);
                    continue;
                }

                foreach (dtoBackup erasureBackup in erasure.Backups)
                {
                    AddItemsToBackupLayout(erasureBackup, backupsDir);
                }
            }
        }

        internal void AddItemsToBackupLayout(dtoBackup erasureBackup, string backupsDir)
        {
            DateTime backupDate = erasureBackup.BackupDate;

            // The backup result is added before the try so that a failure can be recorded on it.
            var backupResult = result.AddBackup(backupDate);
            try
            {
                var backupInfo = new BackupInfo(backupsDir, backupDate) {DataKey = dataKey};
                int totalCount = 0;
                int mountCount = 0;
                foreach (dtoMount erasureMount in erasureBackup.Mounts)
                {
                    // Only mounts that return true add to the counts; failed mounts carry their
                    // own error message.
                    if (TryAddItemsToLayoutMount(erasureMount, backupInfo, out int count, backupResult))
                    {
                        totalCount += count;
                        mountCount++;
                    }
                }

                // A total of zero covers both a backup where every mount failed and one whose
                // mounts held no ids.
                if (totalCount == 0)
                {
                    LogWarn("No files were deleted from Backup {0} for Deletion Request {1}", backupInfo, request.ErasureId);
                    return;
                }

                LogDebug("Added Deletion Request {0} for {1} to {2} of Backup {3}", request.ErasureId, totalCount.QuantStr("file"), mountCount.QuantStr("mount point"), backupInfo);
            }
            catch (DirectoryNotFoundException e)
            {
                backupResult.ErrorMessage = $"Backup directory does not exist for Backup Date {backupDate}";
                LogWarn(e, $"Deletion request {request.ErasureId} contained items to delete for backup date {backupDate} of Account {AccountSettings.AccountGroup}\\{AccountSettings.AccountName} but the backup directory does not exist");
            }
            catch (Exception ex)
            {
                backupResult.ErrorMessage = ex.Message;
                LogWarn(ex, $"Unexpected exception while processing Deletion Request {request.ErasureId}; {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false only for a missing or meta mount, or an exception before the layout is
        /// saved. On true, fileCount is the number of ids found in the range list, or 0 when the
        /// index could not be read.
        /// </summary>
        internal bool TryAddItemsToLayoutMount(dtoMount erasureMount, BackupInfo info, out int fileCount, dtoErasureResultBackup backupResult)
        {
            fileCount = 0;
            int fileCounter = 0;
            BackupLayout layout;
            MountTableEntry mountPoint;
            List<FileErasure> files;
            // Added before the try so that every failure is recorded against this mount.
            var mountResult = backupResult.AddMount(erasureMount.MountId);
            try
            {
                layout = info.Layout;

                mountPoint = layout.MountTable.FirstOrDefault(m => m.IndexId == erasureMount.MountId);
                if (mountPoint == null)
                {
                    string message = $"Invalid mount point {erasureMount.MountId}, Backup {info}";
                    mountResult.ErrorMessage = message;
                    LogWarn($"{message}, for Deletion Request {request.ErasureId}");
                    return false;
                }

                if (mountPoint.MountType == MountType.MetaIndex)
                {
                    string message = $"Cannot delete data from meta mount point {erasureMount.MountId}, Backup {info}";
                    mountResult.ErrorMessage = message;
                    LogWarn($"{message}, for Deletion Request {request.ErasureId}");
                    return false;
                }

                // If this erasure id is already in the mount, the run is not repeated: the stored
                // ranges are reported and the layout is not saved again.
                var existingErasure = mountPoint.Erasures.FirstOrDefault(e => e.ErasureId == request.ErasureId);
                if (existingErasure != null)
                {
                    // Mount has already been updated so add all files we know to be erased as results
                    var erasedFiles = GetErasedFiles(existingErasure, out fileCount);
                    // This call replaces the count from GetErasedFiles with the count taken from
                    // the index walk.
                    AddFileResults(info, mountPoint, layout, erasedFiles, mountResult, out fileCount);
                    LogInfo($"Mount point {mountPoint.IndexId} already contains an entry for Deletion Request {request.ErasureId} with {fileCount.QuantStr("deleted item")}");
                    return true;
                }

                files = new List<FileErasure>();
                // Each callback becomes one range: (10, 3) gives StartId 10 and EndId 12, and (5,
                // 1) gives StartId 5 with no EndId.
                erasureMount.GetItems((startId, count) =>
                {
                    files.Add(new FileErasure(startId, count > 1 ? (int?) startId + count - 1 : null));
                    fileCounter += count;
                });

                var erasure = new DataErasure(request.ErasureId) {Files = files};
                // The change is only in memory until SaveLayoutFile, which sits outside the try; a
                // save failure goes to AddItemsToBackupLayout's catch and skips the backup's
                // remaining mounts.
                mountPoint.Erasures.Add(erasure);
            }
            catch (Exception ex)
            {
                string message = $"Unexpected exception while processing Deletion Request for mount point {erasureMount.MountId} in Backup {info}; {ex.Message}";
                mountResult.ErrorMessage = message;
                LogWarn(ex, message);
                return false;
            }

            // The layout is saved even when no ids were added, so an empty erasure entry still
            // marks the mount as handled.
            SaveLayoutFile(info.LayoutPath, layout);

            fileCount = fileCounter;
            if (fileCount == 0)
            {
                LogDebug("No files were deleted from mount point {0} of Backup {1} for Deletion Request {2}", mountPoint.IndexId, info, request.ErasureId);
            }
            else
            {
                LogDebug("Added Deletion Request {0} for {1} to mount point {2} of Backup {3}", request.ErasureId, fileCount.QuantStr("file"), mountPoint.IndexId, info);
                // Result items are listed only after the layout has been saved.
                AddFileResults(info, mountPoint, layout, files, mountResult, out fileCount);
            }

            return true;
        }

        private void AddFileResults(BackupInfo info, MountTableEntry mountPoint, BackupLayout layout, List<FileErasure> files, dtoErasureResultMount mountResult, out int fileCount)
        {
            IEnumerator<IndexMetaEntry> indexEntriesEnumerator = null;
            // A held entry from another mount's index must not be matched against this new
            // enumerator.
            currentEntry = null;

            try
            {
                // The index file is named after the mount's IndexId inside the backup folder.
                string indexPath = Formatting.CombinePath(info.FullPath, $"{mountPoint.IndexId}.index");

                indexEntriesEnumerator = Index.GetEntriesFromClientIndex(indexPath, layout, true, true, true, true, null, null, true, request.ErasureId)
                    .GetEnumerator();

                AddItemsToMountResult(files, mountResult, indexEntriesEnumerator, out fileCount);
            }
            catch (Exception e)
            {
                // An unreadable index gives a count of 0 but keeps the mount's success; the error
                // message goes on the mount result.
                fileCount = 0;
                string msg = $"Unable to get entries from the Index file for mount point {mountPoint.IndexId} of Backup {info}";
                mountResult.ErrorMessage = msg;
                LogWarn(e, $"{msg}; {e.Message}");
            }
            finally
            {
                // The enumerator keeps the index file open, so it is disposed on every path.
                indexEntriesEnumerator?.Dispose();
            }
        }

        /// <summary>
        /// Counts ids across the ranges: {10..12} and {5} give 3 + 1 = 4. Null Files gives an empty
        /// list and 0.
        /// </summary>
        private List<FileErasure> GetErasedFiles(IDataErasure erasure, out int fileCount)
        {
            fileCount = 0;
            if (erasure.Files == null)
            {
                return new List<FileErasure>();
            }

            foreach (var file in erasure.Files)
            {
                if (file.EndId.HasValue)
                {
                    fileCount += file.EndId.Value - file.StartId + 1;
                }
                else
                {
                    fileCount += 1;
                }
            }

            return erasure.Files;
        }

        /// <summary>
        /// Each id in each range becomes one result item, found or not. Ids must arrive in
        /// ascending order, because the index cursor only moves forward.
        /// </summary>
        private void AddItemsToMountResult(List<FileErasure> items, dtoErasureResultMount mountResult, IEnumerator<IndexMetaEntry> indexEntriesEnumerator, out int fileCount)
        {
            fileCount = 0;
            foreach (var range in items)
            {
                for (int i = range.StartId; i <= (range.EndId ?? range.StartId); i++)
                {
                    fileCount += 1;
                    IndexMetaEntry entry = GetNextFileEntry(i, indexEntriesEnumerator);
                    if (entry == null)
                    {
                        string msg = $"Item with id {i} was not found in index {mountResult.MountId}";
                        // A missing id still gets an item, with an empty path, an empty
                        // thumbprint, DateTime.MinValue and the error text.
                        mountResult.AddItem(i, String.Empty, Thumbprint.Empty, DateTime.MinValue, msg);
                        continue;
                    }

                    // Only logical file entries carry a thumbprint; other entries report an empty
                    // one.
                    if (entry.Entry is LogicalFileEntry fileEntry)
                    {
                        mountResult.AddItem(i, entry.PathData, fileEntry.Thumbprint, fileEntry.LastModified, null);
                    }
                    else
                    {
                        mountResult.AddItem(i, entry.PathData, Thumbprint.Empty, entry.Entry.LastModified, null);
                    }
                }
            }
        }

        /// <summary>
        /// Moves forward through the index to find a file entry with the given id. With index ids
        /// 3, 5 and 8, a request for 4 skips 3 and holds 5, returning null; 5 then returns the held
        /// entry, and 6 holds 8 and returns null.
        /// </summary>
        private IndexMetaEntry GetNextFileEntry(int itemId, IEnumerator<IndexMetaEntry> indexEntriesEnumerator)
        {
            if (currentEntry != null)
            {
                if (currentFileEntryItemId == itemId)
                {
                    var entry = currentEntry;
                    currentEntry = null; // only valid once
                    return entry;
                }

                // The held entry is still ahead of the request, so this id is absent and the entry
                // stays held.
                if (currentFileEntryItemId > itemId)
                {
                    return null;
                }

                // The request has moved past the held entry, so it is dropped and reading goes on.
                currentEntry = null;
            }
            
            // The enumerator is ordered by item id, so stop as soon as a later item is reached
            while (indexEntriesEnumerator.MoveNext() && indexEntriesEnumerator.Current != null)
            {
                IndexMetaEntry entry = indexEntriesEnumerator.Current;
                // Non-file entries, and file entries with lower ids, fall through and are skipped.
                if (entry.Entry is BaseFileEntry file)
                {
                    switch (file.ItemId.CompareTo(itemId))
                    {
                        case 1: // We already checked the current one and it wasn't found, store it and return null
                            currentEntry = entry;
                            currentFileEntryItemId = file.ItemId;
                            return null;
                        case 0:
                            // we found the requested file entry
                            return entry;
                    }
                }
            }

            // The end of the index, or a null entry, means the id is not present.
            return null;
        }

        /// <summary>
        /// Sends the completion event to the event queue
        /// </summary>
        internal void SendCompleteEvent()
        {
            // The event carries the file's bytes exactly as they were written through the
            // compression stream, so SaveResultsToFile must have run first.
            byte[] resultBytes = Storage.ReadAllBytes(ResultPath);
            var erasureEvent = new DataErasureEventArgs(request.ErasureId.ToString(), TaskId.ToString(), resultBytes);
            ssFactory.CreateEventManager().QueueEvent(erasureEvent);
        }

        /// <summary>
        /// Gets the description of the task.
        /// </summary>
        /// <returns></returns>
        public override string GetTaskDescription()
        {
            // Plain text, unlike the resource string CreateBuckets uses.
            return "Delete Data";
        }

        /// <summary>
        /// Terminates the task.  No clean-up is done on terminate.
        /// </summary>
        public override void Terminate(bool removeFromQueue)
        {
            // Marks the task cancelled only when the removal is requested, after the base
            // termination has run.
            base.Terminate(removeFromQueue);
            if (removeFromQueue)
            {
                cancelled = true;
            }
        }
    }
}
