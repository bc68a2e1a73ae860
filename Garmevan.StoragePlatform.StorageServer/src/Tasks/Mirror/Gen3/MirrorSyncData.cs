/*
 * Pushes one account's backup data files from this storage server to a mirror server, or exports
 * them to a catch-up folder. Execute logs in and fetches the mirror's reply, then calls
 * SyncDataFiles repeatedly while passes keep succeeding, with a bound on the number of passes. The
 * reply's file count decides the path: zero means nothing to do, -1 means send the data index or
 * every file, and a positive count means a stream of thumbprints follows. That stream is read by a
 * background task into the thumbprintsToSend queue, while the calling thread drains the queue and
 * writes each file as length-prefixed meta and data onto a throttled, buffered stream. Counters
 * are kept across passes, and Finalise reports them as a mirror event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen3
{
    /// <summary>
    /// One instance handles one account's run; totalFilesSent, totalDataSent and
    /// filesRequestedCount are not reset between the SyncDataFiles passes Execute makes, so
    /// Finalise reports the sum over every pass.
    /// </summary>
    public class MirrorSyncData : MirrorSyncBase
    {
        #region Fields
        /// <summary>
        /// Set only in the send-everything branch of SyncDataFiles and enumerated by SendAllFiles.
        /// </summary>
        private IEnumerable<FileInformation> allDataFiles;

        private readonly DateTime startTime = DateTime.UtcNow;

        /// <summary>
        /// Opened per pass by GetValidDataIndex and disposed in SyncDataFiles' finally; the reader
        /// task also looks up entries in it while the pass runs.
        /// </summary>
        private DataIndex dataIndex;
        /// <summary>
        /// Holds the mirror's "Files" value: -2 means the key was absent and -1 means every file.
        /// When thumbprints are requested it is reset to 0 and then counts the thumbprints
        /// received.
        /// </summary>
        private int fileCount;
        /// <summary>
        /// Requested counts thumbprints the reader task queued; inspected counts thumbprints the
        /// sending side took off the queue.
        /// </summary>
        private int filesRequestedCount;
        private int filesInspectedCount;
        /// <summary>
        /// Display text such as "all files" or a quantity string, refreshed when the thumbprint
        /// list ends.
        /// </summary>
        private string fileCountStr;

        private int totalFilesSent;
        private long totalDataSent;
        /// <summary>
        /// Taken only by the concurrent catch-up copy, where several workers update the counters at
        /// once.
        /// </summary>
        private readonly object sentCountLock = new object();

        /// <summary>Maps modern to legacy thumbprints, so that SS can send the requested (modern) file to the mirror.</summary>
        private Dictionary<Thumbprint, Thumbprint> legacyHashMap;
        /// <summary>
        /// Reset at the start of every SyncDataFiles pass and reported to the log at its end.
        /// </summary>
        private int missingFiles;
        /// <summary>
        /// Sum of all resume offsets, subtracted from the declared total in SendAllFiles because
        /// those bytes are not sent again.
        /// </summary>
        private long resumeSize;
        /// <summary>
        /// Raised when the thumbprint list ends; GetFileMeta clears it on first use, so only the
        /// next file's meta carries the final Total= line.
        /// </summary>
        private bool sendTotalSizeToMirror;
        /// <summary>Thumbprints sent from the mirror may arrive after we start sending files to it, which can cause a deadlock stream state.</summary>
        private BlockingCollection<Thumbprint> thumbprintsToSend;
        /// <summary>
        /// Starts from the reply's TotalFileSize or the account's on-disk size, then grows by each
        /// requested entry's LocalSize as the reader task runs.
        /// </summary>
        private long totalFileSize;
        /// <summary>
        /// Set just before the segment stream is disposed, so a read failure caused by that
        /// disposal is logged at Debug rather than stored as AmbientException.
        /// </summary>
        private bool disposingThumbprintStream;
        /// <summary>
        /// Set only when the mirror reports zero required files; Finalise reports up-to-date only
        /// if the task also finished.
        /// </summary>
        private bool upToDate;
        /// <summary>
        /// Random.Next excludes the upper bound, so the value is 1 to 254 and never 0, and XOR with
        /// it always changes each byte of the per-file meta blocks.
        /// </summary>
        private readonly byte xorValue = (byte)new Random().Next(1, 255);
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public MirrorSyncData()
        {
            LogContext["color"] = Common.Globals.BaseSettings.MirrorColor;
            this.activityType = ActivityType.DataSync;
            this.message = Properties.Resources.Synchronising_backup_data_files;
            ProhibitedTasks();
        }
        /// <summary>
        /// Unlike the parameterless constructor, this one and the account constructor turn on speed
        /// display, and only the parameterless one sets an initial message.
        /// </summary>
        public MirrorSyncData(FileStream taskFile) : base(taskFile)
        {
            LogContext["color"] = Common.Globals.BaseSettings.MirrorColor;
            this.activityType = ActivityType.DataSync;
            this.showProgressSpeed = true;
            ProhibitedTasks();
        }

        public MirrorSyncData(string account)
        {
            LogContext["color"] = Common.Globals.BaseSettings.MirrorColor;
            Initialise(account);
            this.activityType = ActivityType.DataSync;
            this.showProgressSpeed = true;
            ProhibitedTasks();
        }

        /// <summary>
        /// Called after the run; hands back the bytes sent and decides whether a mirror event is
        /// queued.
        /// </summary>
        internal override void Finalise(out long dataSent)
        {
            dataSent = totalDataSent;
            LogDebug("Requested = {0}, Inspected = {1}, Missing = {2}, DataSent = {3}, FilesSent = {4}, Up-to-date = {5}, Done = {6}", filesRequestedCount, filesInspectedCount, missingFiles, dataSent, totalFilesSent, upToDate, this.isTaskDone);
            //If 0 bytes, check whether we've already queued mirror event in the last day. Only queue event once per day if not for anything important.
            if (SSGlobals.Settings.MirrorAlwaysQueueEvent || !(totalDataSent <= 0 && totalFilesSent <= 0) || localSettings == null || (DateTime.UtcNow - localSettings.LastMirrorDate).TotalDays > 1)
            {
                // The event is skipped only when nothing was sent, the always-queue setting is
                // off, local settings exist, and the last event came at most one day ago; for
                // example, an empty run two hours after the last event queues nothing.
                this.ssFactory.CreateEventManager().QueueEvent(new MirrorEventArgs
                {
                    AccountGuid = accountGuid,
                    AccountId = accountSettings?.AccountId,
                    GroupId = accountSettings?.GroupId,
                    DataSent = totalDataSent,
                    FilesSent = totalFilesSent,
                    FilesMissing = missingFiles,
                    Duration = DateTime.UtcNow.Subtract(startTime),
                    UpToDate = upToDate && this.isTaskDone,
                    MirrorGuid = SSGlobals.Settings.MirrorServerGuid
                });
                // Recording the time here is what the next run's one-day check compares against.
                if (localSettings != null)
                    localSettings.LastMirrorDate = DateTime.UtcNow;
            }
        }

        public override string ToString()
        {
            return Properties.Resources.Synchronising_backup_data_files;
        }

        /// <summary>
        /// Bails out early with the task marked done when the account has no backups or no data on
        /// disk, then loops over SyncDataFiles until a pass reports no further work.
        /// </summary>
        public override void Execute()
        {
            var backupCount = Garmevan.StoragePlatform.Indexing.BackupInfo.GetBackups(this.BackupDir, null, false, false, false, true, true).Count;
            if (backupCount == 0)
            {
                logger.Debug("MirrorSyncData aborted, account does not have any backups");
                SkipDoneMessage = true;
                this.isTaskDone = true;
                return;
            }
            // A null localSettings does not stop the run here; only a known size of zero does.
            if (localSettings != null && localSettings.OnDiskSize == 0)
            {
                logger.Debug("MirrorSyncData aborted, account does not have any data");
                SkipDoneMessage = true;
                this.isTaskDone = true;
                return;
            }
            // A failed login returns without marking the task done, whereas a failed
            // conversion-stage check below marks it done.
            if (!DoLogin()) return;
            if (!CheckConversionStage())
            {
                this.isTaskDone = true;
                SkipDoneMessage = true;
                return;
            }
            try
            {
                this.message = Properties.Resources.Waiting_for_list_of_required_data_files;
                // The login is still undone by the finally block even when this early return is
                // taken.
                if (MirrorDataService == null) return;

                StartTelemetryOperation("Sync Data", "Mirror");

                Stream responseStream = MirrorDataService.GetDataFileList(AccountGuid, 0);
                // The first pass is free and each later successful pass costs one try; with 3
                // backups SyncDataFiles can run up to 5 times before the limit message is logged.
                int tries = backupCount;
                var testCatchUp = true;

                while (!this.Terminated && SyncDataFiles(responseStream, testCatchUp))
                {
                    // A catch-up export finishes in one pass, since files go to local disk rather
                    // than to the mirror.
                    if (!CatchupDir.IsNullOrEmpty()) break;
                    if (tries <= 0)
                    {
                        LogInfo(Properties.Resources.Max_number_of_mirror_loops_exceeded);
                        break;
                    }
                    // Only the first pass may send the data index, because testCatchUp is passed
                    // as canSendIndex.
                    if (testCatchUp) testCatchUp = false;
                    else tries--;
                    responseStream = MirrorDataService.GetDataFileList(AccountGuid, 0);
                }
                SkipDoneMessage = true;
            }
            catch (Common.Exceptions.RemoteServerException ex)
            {
                // Status 423 means the mirror postponed the run; it is logged as information and
                // every other remote error propagates.
                if (ex.StatusCode != 423) throw;
                LogInfo(Properties.Resources.MirrorServer_postponed_the_mirror + ex.Message);
            }
            finally
            {
                activityManager.AccountLogout(this);
            }
            // The mirror address is recorded only for a run that finished every pass.
            if (!this.isTaskDone) return;
            var settings = LocalSettings;
            if (settings != null) settings.LastMirrorServer = SSGlobals.Settings.MirrorIPAndPort;
        }

        /// <summary>
        /// Runs one pass over one reply stream and returns true when files were sent and nothing
        /// was left over, which tells Execute to request a fresh list.
        /// </summary>
        private bool SyncDataFiles(Stream responseStream, bool canSendIndex)
        {
            LogDebug("MirrorSyncData started for generation 3 account");
            missingFiles = 0;
            var moreToSend = false;

            // The reply is a series of segments with 16-bit length headers: first a name/value
            // text block, then, for a positive file count, the thumbprint stream.
            var ss = new SegmentStream(responseStream, SegmentHeaderFormat.Int16);
            try
            {
                // An empty or absent first segment is treated as an error reply and ends the loop
                // in Execute.
                if (!ss.MoveToNextSegment() || ss.Length == 0) return false; //No response or error

                // Keys are matched case-insensitively, so "files" and "Files" are both read.
                var reply = ss.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);
                fileCount = reply.GetValueOrDefault("Files", -2);
                // -2 is the default when no "Files" entry exists, which is the only way this error
                // occurs.
                if (fileCount == -2) throw new ArgumentException(Properties.Resources.MirrorServer_did_not_provide_number_of_required_files);
                LogDebug("MirrorServer scanning through {0} files", fileCount);

                // Zero required files means the mirror already holds everything, so the task ends
                // as up to date with no completion message.
                if (fileCount == 0)
                {
                    isTaskDone = true;
                    SkipDoneMessage = true;
                    upToDate = true;
                    return false;
                }

                //If the catch-up file already exists, skip ahead to the next file to be transferred
                string accountCatchupDir = null;
                string accountCatchupFile = null;
                // With a catch-up folder, data goes to "Data.A5Files" and the "Data" folder under
                // the account's GUID, and the data index is never sent to the mirror.
                if (CatchupDir != null)
                {
                    accountCatchupFile = Formatting.CombinePaths(CatchupDir, AccountGuid, "Data.A5Files");
                    accountCatchupDir = Formatting.CombinePaths(CatchupDir, AccountGuid, "Data");
                    Directory.CreateDirectory(accountCatchupDir);
                }
                else if (fileCount == -1 && canSendIndex && SendDataIndexToMirror())
                {
                    // Returning true makes Execute fetch a new list, which the mirror can answer
                    // once it has processed the index it just received.
                    SetMessageAndLog(Properties.Resources.Waiting_for_MirrorServer_to_process_data_index);
                    return true;
                }

                // The resume point is moved back by RESUME_ROLLBACK_SIZE; if that leaves 0 or
                // less, for example when ResumeAt equals the rollback size, no resume entry is
                // built.
                if (reply.TryGetValue("ResumeFile", out string resumeFile))
                {
                    var resumeAt = reply.GetValueOrDefault("ResumeAt", 0L) - RESUME_ROLLBACK_SIZE;
                    if (resumeAt > 0) resumableFiles = new SortedList<string, long> { { resumeFile, resumeAt } };
                }

                // resumableFiles may also come from the base class, so the sum is taken whatever
                // its source.
                if (resumableFiles != null)
                    resumeSize = resumableFiles.Values.Sum();

                // When the mirror gives no free space, long.MaxValue keeps the low-space warning
                // from firing.
                var availableSpace = reply.GetValueOrDefault("AvailableSpace", long.MaxValue);

                // -1 means the mirror wants every file: all entries under the data folder,
                // recursively, are enumerated.
                if (fileCount == -1)
                {
                    var allDataFiles = Storage.FileSystem.GetEntries(DataDir, ReturnDirectories.None, SearchOption.AllDirectories);

                    // The on-disk size stands in for the total here; with a catch-up folder this
                    // branch relies on localSettings being set.
                    totalFileSize = localSettings.OnDiskSize;
                    fileCountStr = Properties.Resources.all_files;

                    WarnIfNotEnoughSpaceOnMirror(availableSpace);

                    // Progress is measured in bytes for this branch.
                    StartProgress(totalFileSize);

                    if (accountCatchupDir != null)
                    {
                        message = Properties.Resources.Exporting_all_data_files_to_catch_up_folder;
                        LogInfo(Properties.Resources.Exporting_all_files_x_to_catch_up_folder_y, totalFileSize.ToSizeString(), accountCatchupDir);
                        CopyToCatchUpDir(allDataFiles, accountCatchupDir);
                    }
                    else
                    {
                        message = Properties.Resources.Sending_all_data_files_to_MirrorServer;
                        LogInfo(Properties.Resources.Sending_all_files_x_to_MirrorServer_at_y, totalFileSize.ToSizeString(), SSGlobals.Settings.MirrorIPAndPort);
                        // The index is opened even though SendAllFiles enumerates files by path,
                        // so it can be disposed uniformly in the finally block.
                        dataIndex = GetValidDataIndex("MirrorSyncData: Send all files");
                        this.allDataFiles = allDataFiles;
                        if (InSecureDataService != null)
                        {
                            Stream ttlStream = null;
                            using (var destinationStream = InSecureDataService.SaveDataFiles(ref ttlStream, accountSettings.Generation))
                            {
                                // UpdateProgress is called as the throttle stream moves data; the
                                // async writer is limited to totalFileSize bytes, or int.MaxValue
                                // when the size is negative.
                                using (var rateLimitedStream = new ThrottleStream(this.OnGetNewMaxBytesPerSecond, ttlStream) { OnProgress = UpdateProgress })
                                using (var br = new BufferStream(rateLimitedStream.AsyncWrite(CancellationTokenSource.Token, false, totalFileSize < 0 ? int.MaxValue : totalFileSize, false), false, 65536))
                                {
                                    SendAllFiles(br);
                                    // A set ReturnZeroOnNextRead flag counts as work left over, so
                                    // the pass reports not done and Execute stops looping.
                                    moreToSend = rateLimitedStream.ReturnZeroOnNextRead;
                                }
                                // Completed is set only after the buffer and throttle streams are
                                // disposed, so everything written has been pushed through first.
                                destinationStream.Completed = true;
                            }
                        }
                    }
                }
                else
                {
                    // The second segment is the thumbprint stream; if it is missing the pass ends
                    // with nothing sent.
                    if (!ss.MoveToNextSegment() || ss.Length == 0) return false;
                    // -1 means the mirror gave no total size; the reader task still adds entry
                    // sizes to whatever value this starts from.
                    totalFileSize = reply.GetValueOrDefault("TotalFileSize", -1L);
                    WarnIfNotEnoughSpaceOnMirror(availableSpace);

                    fileCountStr = Formatting.QuantStr(fileCount, Properties.Resources.file);
                    dataIndex = GetValidDataIndex("MirrorSyncData: Send requested files");
                    if (accountCatchupDir != null)
                    {
                        message = fileCountStr;
                        LogInfo(Properties.Resources.Exporting_up_to_x_files_to_mirror_catch_up_folder_y, fileCountStr, accountCatchupDir);
                        // The catch-up folder gets a copy of the data index alongside the
                        // requested files.
                        Storage.CopyFile(Formatting.CombinePath(DataDir, "DataIndex.dat"), Formatting.CombinePath(accountCatchupDir, "DataIndex.dat"));
                        StartProgress(totalFileSize);

                        // Blocks until the reader task has queued the first thumbprint, so the
                        // copy loop below does not start on an empty queue.
                        WaitForFirstRequiredThumbprintToArrive(ss);

                        // In catch-up mode FilesSent starts at -1 before CopyToCatchFile
                        // increments it per file.
                        FilesSent = -1;
                        CopyToCatchFile(accountCatchupFile);
                        LogDebug("IsCompleted = {0}, IsAddingCompleted = {1}, Count = {2}", thumbprintsToSend.IsCompleted, thumbprintsToSend.IsAddingCompleted, thumbprintsToSend.Count);
                    }
                    else
                    {
                        // Under 50 files with a known size, progress is tracked in bytes;
                        // otherwise it counts files.
                        if (fileCount < 50 && totalFileSize >= 0) SendStarting(totalFileSize);
                        else StartProgress(fileCount, true, Properties.Resources.file);

                        WaitForFirstRequiredThumbprintToArrive(ss);

                        SkipDoneMessage = true;
                        // After the wait, fileCount is the number of thumbprints received so far;
                        // zero means the list ended, or the task was stopped, before any arrived.
                        if (fileCount > 0 && !Terminated)
                        {
                            SkipDoneMessage = false;
                            FilesSent = 0;
                            if (InSecureDataService != null)
                            {
                                Stream ttlStream = null;
                                using (var destinationStream = InSecureDataService.SaveDataFiles(ref ttlStream, accountSettings.Generation))
                                {
                                    using (var rateLimitedStream = new ThrottleStream(this.OnGetNewMaxBytesPerSecond, ttlStream) { OnProgress = UpdateProgressOnWrite })
                                    using (var br = new BufferStream(rateLimitedStream.AsyncWrite(CancellationTokenSource.Token, false, totalFileSize < 0 ? int.MaxValue : totalFileSize, false), false, 65536))
                                    {
                                        SendDataFiles(br);
                                        moreToSend = rateLimitedStream.ReturnZeroOnNextRead;
                                    }
                                    destinationStream.Completed = true;
                                }
                            }
                        }
                    }

                }
            }
            finally
            {
                // The index is disposed and cleared on every exit, including early returns and
                // exceptions, so the next pass opens a fresh one.
                if (dataIndex != null)
                {
                    dataIndex.Dispose();
                    dataIndex = null;
                }
                // The flag must be set before ss is disposed, since the reader task owns ss and
                // may be blocked reading it.
                this.disposingThumbprintStream = true;
                ss.Dispose();
            }

            if (missingFiles > 0) LogWarn(Properties.Resources.x_files_requested_by_MirrorServer_are_not_present_on_StorageServer,
                missingFiles.QuantStr(Properties.Resources.file));
            // A pass that could not finish leaves the task not done, so the mirror service will
            // try again.
            this.isTaskDone = !moreToSend; //Tell the Mirror Service should try again if we can't do everything this time.
            // Both conditions are needed to loop: a pass that sent nothing, or one cut short, ends
            // Execute's loop.
            return FilesSent > 0 && !moreToSend;
        }

        /// <summary>
        /// Starts the reader task, then polls every 500 ms until a thumbprint arrives, the task is
        /// terminated, or the reader marks the queue complete.
        /// </summary>
        private void WaitForFirstRequiredThumbprintToArrive(SegmentStream thumbprintStream)
        {
            fileCount = 0;
            AsyncReadListOfThumbprintsToSend(thumbprintStream);
            while (fileCount == 0 && !Terminated && !thumbprintsToSend.IsAddingCompleted) Thread.Sleep(500);
        }

        /// <summary>
        /// Drains the queue into one container file: large files are appended as they come, and
        /// small files are collected by volume ID and copied afterwards in sorted order.
        /// </summary>
        private void CopyToCatchFile(string accountCatchupFile)
        {
            using (var catchUpFile = new SmallFileContainer(Storage.CreateUncachedFile(accountCatchupFile)))
            {
                var smallFilesToCopy = new List<long>();
                Thumbprint nextHash;
                while (!(nextHash = GetNextThumbprintFromQueue()).IsEmpty)
                {
                    var entry = dataIndex.GetEntry(nextHash);
                    if (entry != null)
                    {
                        // Small files already sit in the index's shared container, so only their
                        // volume IDs are kept for a second pass.
                        if (entry.IsSmallFile) smallFilesToCopy.Add(entry.VolumeId);
                        else
                        {
                            // Large files are read from their bucket file name and stored under
                            // the file-name hash, not the full thumbprint.
                            var nameHash = entry.Thumbprint.GetHashForFileName();
                            using (var file = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, nameHash.GetBucketFileName())))
                            {
                                catchUpFile.AppendSmallFile(file, nameHash);
                                dataPosition += file.Length;
                                totalFilesSent++;
                                totalDataSent += file.Length;
                                FilesSent++;
                            }
                        }
                    }
                    else missingFiles++;
                }
                // Sorting the volume IDs makes the container reads run in ascending volume order.
                smallFilesToCopy.Sort();
                foreach (var volId in smallFilesToCopy)
                {
                    // The index's container is shared, so each copy is done under its lock.
                    lock (dataIndex.SmallFileContainer)
                    {
                        dataIndex.SmallFileContainer.CopyFile(volId, catchUpFile, out var copiedSize);
                        dataPosition += copiedSize;
                        FilesSent++;
                        totalFilesSent++;
                        totalDataSent += copiedSize;
                    }
                }
            }
        }

        /// <summary>
        /// Only logs a warning: equality also warns, so 10 GB to send with 10 GB free is reported,
        /// while 9 GB with 10 GB free is not.
        /// </summary>
        private void WarnIfNotEnoughSpaceOnMirror(long availableSpace)
        {
            if (totalFileSize < availableSpace) return;
            LogWarn(Properties.Resources.There_may_not_be_enough_space_on_the_MirrorServer_to_receive_x_since_only_y_seems_to_be_available,
                totalFileSize.ToSizeStringTrimmed(),
                availableSpace.ToSizeStringTrimmed());
        }

        /// <summary>
        /// Creates a fresh queue each pass and fills it on a pool thread until the list ends, the
        /// task is terminated, or reading fails.
        /// </summary>
        private void AsyncReadListOfThumbprintsToSend(SegmentStream thumbprintStream)
        {
            this.thumbprintsToSend = new BlockingCollection<Thumbprint>();
            fileCount = 0;
            // The stream is passed as task state and disposed by the task itself when reading
            // stops.
            Task.Factory.StartNew(stream =>
            {
                try
                {
                    using (var tmpStream = (SegmentStream)stream)
                    {
                        while (!this.Terminated)
                        {
                            var nextThumbprint = ReadNextThumbprintFromStream(tmpStream);
                            if (nextThumbprint.IsEmpty)
                            {
                                fileCountStr = filesRequestedCount.QuantStr(Properties.Resources.file);
                                break;
                            }
                            filesRequestedCount++;
                            this.thumbprintsToSend.Add(nextThumbprint);
                            // The index is read concurrently with the sending thread, so
                            // totalFileSize grows while files are already being sent; requested
                            // thumbprints missing from the index add nothing.
                            var entry = dataIndex.GetEntry(nextThumbprint);
                            if (entry != null) totalFileSize += entry.LocalSize;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while SyncDataFiles is tearing the stream down is logged quietly;
                    // any other failure is stored for the task to surface.
                    if (this.disposingThumbprintStream)
                    {
                        LogException(NLog.LogLevel.Debug, string.Format(Properties.Resources.Exception_while_retrieving_list_of_files_from_Mirror_e, ex.Message), ex);
                    }
                    else
                    {
                        LogException(NLog.LogLevel.Warn, string.Format(Properties.Resources.Exception_while_retrieving_list_of_files_from_Mirror_e, ex.Message), ex);
                        AmbientException = ex;
                    }
                }
                finally
                {
                    // Marking the queue complete in every case is what lets
                    // GetNextThumbprintFromQueue and the startup wait stop waiting.
                    thumbprintsToSend.CompleteAdding();
                }
            }, thumbprintStream);
        }

        /// <summary>
        /// Copies every file concurrently into the catch-up folder under its path relative to the
        /// data folder, updating byte progress and counters.
        /// </summary>
        private void CopyToCatchUpDir(IEnumerable<FileInformation> fileEntries, string accountCatchupDir)
        {
            try
            {
                fileEntries.ForEachConcurrently(true, this.ConcurrencyOptions, @file =>
                {
                    if (@file == null) return;
                    // Throwing stops the concurrent enumeration; the outer catch swallows it
                    // because Terminated is set.
                    if (Terminated) throw new OperationCanceledException(); //Stop enumerating

                    var oldPos = 0L;
                    // The callback gives a running total, so only the change is added; callbacks
                    // at 64 KB then 128 KB advance progress by 64 KB each time, and returning
                    // false stops the copy once terminated.
                    try { Storage.CopyFile(@file.FullPath, Formatting.CombinePath(accountCatchupDir, @file.FullPath.Substring(DataDir.Length + 1)), (bytesCopied, bytesTotal) => { AdvancePositionThreadSafe(bytesCopied - oldPos); oldPos = bytesCopied; return !Terminated; }); }
                    catch (FileNotFoundException) { }
                    // Counters are updated from several workers, so they share one lock; the
                    // listed size is added, not the bytes actually copied.
                    lock (sentCountLock)
                    {
                        FilesSent++;
                        totalFilesSent++;
                        totalDataSent += @file.Size;
                    }
                    UpdateMessageFromFileCountForCatchup();
                });
            }
            catch (Exception)
            {
                //IMPORTANT: Do not remove this termination check, as it intentionally ignores exceptions when the job is terminated!!
                if (this.Terminated) { /* Do nothing */ }
                else throw;
            }
        }

        /// <summary>
        /// Streams the data index, with the hash map when present, to the mirror; returns false
        /// only when the index file is not found.
        /// </summary>
        private bool SendDataIndexToMirror()
        {
            var dataIndexFile = Formatting.CombinePath(DataDir, "DataIndex.dat");
            var fileInfo = Storage.FileSystem.GetEntry(dataIndexFile);
            if (fileInfo == null) return false;

            StartProgress(fileInfo.Size);
            // total is the progress total set by StartProgress just above, and the same value goes
            // in the Total= header line.
            SetMessageAndLog(Properties.Resources.Sending_data_index_x_to_MirrorServer_at_y, total.ToSizeString(), SSGlobals.Settings.MirrorIPAndPort);
            if (InSecureDataService != null)
            {
                Stream ttlStream = null;
                using (var destinationStream = InSecureDataService.SaveDataIndex(ref ttlStream))
                {
                    // The header goes out as UTF-8 text preceded by its length as an Int64, and
                    // each later block is likewise preceded by its own Int64 length.
                    var header = "AccountGuid={0}\r\nTotal={1}".FormatWith(AccountGuid, total.ToInvariantString());
                    if (SSGlobals.DataKeyCache.TryGetValue(accountGuid, out dataKey) && dataKey != null)
                    {
                        // The account's cached data key is encrypted with AES-GCM under a SHA-256
                        // of "accountGuid@mirrorGuid", so the key is never sent in plain form.
                        var keyKey = (accountGuid + "@" + SSGlobals.Settings.MirrorServerGuid).ToUtf8().ToSHA256Hash();
                        header += "\r\nDataKeyEnc=" + dataKey.EncryptWithAesGCM(keyKey).ToBase64();
                    }
                    var headerBytes = header.ToUtf8();
                    // Layout: header length and header, index length and index bytes, then
                    // hash-map length and bytes, or a single 0 when there is no hash map.
                    ttlStream.WriteInt64(headerBytes.Length);
                    ttlStream.Write(headerBytes);

                    using (var ds = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, "DataIndex.dat")))
                    {
                        ttlStream.WriteInt64(ds.Length);
                        // Progress follows bytes copied, and returning false stops the copy once
                        // terminated.
                        ds.CopyTo(ttlStream, (p, t) => { dataPosition = p; return !Terminated; });
                    }

                    if (File.Exists(Formatting.CombinePath(DataDir, "HashMap.dat")))
                    {
                        using (var hmap = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, "HashMap.dat")))
                        {
                            ttlStream.WriteInt64(hmap.Length);
                            hmap.CopyTo(ttlStream, (p, t) => { dataPosition = p; return !Terminated; });
                        }
                    }
                    else ttlStream.WriteInt64(0);

                    // Marked complete only after every block is written.
                    destinationStream.Completed = true;
                }
            }
            StopProgress();
            // true is returned even when there is no insecure data service and nothing was sent.
            return true;
        }

        /// <summary>
        /// Refreshes the status text and resets progress to the byte total plus an allowance of 150
        /// bytes of header per file; 10 files of 1,000,000 bytes in all give 1,001,500.
        /// </summary>
        private void SendStarting(long bytesToSend)
        {
            UpdateMessageFromFileCount();

            if (bytesToSend >= 0 && CatchupDir.IsNullOrEmpty())
                LogDebug(Properties.Resources.Sending_x_files_to_MirrorServer_at_y, fileCountStr, SSGlobals.Settings.MirrorIPAndPort);
            StartProgress(bytesToSend + fileCount * 150 /*HeaderSize*/);
        }

        /// <summary>
        /// Reads one length-prefixed message at a time until a thumbprint, the end-of-list marker,
        /// or end of stream is found, handling progress messages on the way.
        /// </summary>
        private Thumbprint ReadNextThumbprintFromStream(Stream stream)
        {
            try
            {
                var bytesReceived = stream.ReadBytes(SegmentHeaderFormat.Int32);
                // A 4-byte message is a scan-progress count from the mirror, not a thumbprint, so
                // reading continues.
                while (bytesReceived.Length == 4)
                {
                    int scannedFileCount = ByteOrderConverter.ToInt32(bytesReceived, 0);
                    this.LogTrace("Data index scanning position received from MirrorServer: {0}", scannedFileCount);
                    // A negative count announces the total to scan, for example -500 starts item
                    // progress over 500 files; a positive one is the scan position.
                    if (scannedFileCount < 0) StartProgress(-scannedFileCount, true, Properties.Resources.file);
                    else if (speedItemsNotSize) this.dataPosition = scannedFileCount;
                    bytesReceived = stream.ReadBytes(SegmentHeaderFormat.Int32);
                }
                // An 8-byte message ends the list; the send total is now known and is announced
                // with the next file's meta.
                if (bytesReceived.Length == 8)
                {
                    fileCountStr = filesRequestedCount.QuantStr(Properties.Resources.file);
                    LogDebug("Completed scan of {0} on MirrorServer ({1}, resuming {2})", fileCountStr, totalFileSize.ToSizeStringTrimmed(), resumeSize.ToSizeStringTrimmed());
                    if (speedItemsNotSize) SendStarting(totalFileSize);
                    else
                    {
                        // When progress is measured in bytes, SendStarting resets it, so the
                        // position and start time are saved and restored to keep bytes already
                        // sent.
                        var oldPos = dataPosition;
                        var oldStart = ProgressStartTime;
                        SendStarting(totalFileSize);
                        dataPosition = oldPos;
                        ProgressStartTime = oldStart;
                    }
                    this.sendTotalSizeToMirror = true;
                    return Thumbprint.Empty;
                }
                // Any other non-empty message is one thumbprint; incrementing fileCount also
                // releases the startup wait.
                if (bytesReceived.Length > 0)
                {
                    if (speedItemsNotSize) SendStarting(-1);
                    fileCount++;
                    UpdateMessageFromFileCount();
                    return new Thumbprint(bytesReceived);
                }
            }
            catch (EndOfStreamException ex)
            {
                LogWarn(ex.Message);
            }

            // An empty message or end of stream also ends the list and still asks for the total to
            // be sent.
            this.sendTotalSizeToMirror = true;
            return Thumbprint.Empty;
        }

        /// <summary>
        /// A fileCount of -1 means all files, so no remaining count is shown; otherwise remaining
        /// is fileCount minus FilesSent, so 20 requested with 5 sent shows 15 remaining.
        /// </summary>
        private void UpdateMessageFromFileCount()
        {
            if (fileCount == -1)
            {
                if (FilesSent <= 0) message = Properties.Resources.Sending_all_files;
                else message = string.Format(Properties.Resources.Sent_x_files, FilesSent.ToString("N0"));
            }
            else
            {
                if (FilesSent <= 0) message = string.Format(Properties.Resources.Sending_x_files, fileCount.QuantStr(Properties.Resources.file));
                else message = string.Format(Properties.Resources.Sending_x_files_y_remaining, fileCount.QuantStr(Properties.Resources.file), (fileCount - FilesSent).ToString("N0"));
            }
        }

        /// <summary>
        /// Same rules as UpdateMessageFromFileCount, worded for export to the catch-up folder.
        /// </summary>
        private void UpdateMessageFromFileCountForCatchup()
        {
            if (fileCount == -1)
            {
                if (FilesSent <= 0) message = Properties.Resources.Exporting_all_files;
                else message = string.Format(Properties.Resources.Exported_x_files, FilesSent.ToString("N0"));
            }
            else
            {
                if (FilesSent <= 0) message = string.Format(Properties.Resources.Exporting_x_files, fileCount.QuantStr(Properties.Resources.file));
                else message = string.Format(Properties.Resources.Exporting_x_files_y_remaining, fileCount.QuantStr(Properties.Resources.file), (fileCount - FilesSent).ToString("N0"));
            }
        }

        /// <summary>
        /// Writes the requested files onto the stream as they are taken from the queue; each file
        /// is an XORed meta block with its Int64 length, then, except for missing entries, an Int64
        /// data length and the data; a final 0 ends the stream.
        /// </summary>
        private void SendDataFiles(Stream stream)
        {
            try
            {
                //Start with -1 total size and meta header which we update later, saves powering up the HDD.
                byte[] bytesToSend = "AccountGuid={0}\r\nAccountName={1}\r\nTotal=-1\r\nMeta={2}".FormatWith(AccountGuid, GroupAccountName, xorValue).ToUtf8();
                // Meta carries xorValue, the byte each later per-file meta block in this stream is
                // XORed with.
                stream.WriteInt64(bytesToSend.Length);
                stream.Write(bytesToSend);
                // Small files may be held back here and sent together at the end, sorted by
                // volume.
                var smallFilesToCopy = new List<InstanceEntry>();
                var smallFileContainer = dataIndex.SmallFileContainer;
                var timer = Stopwatch.StartNew();
                Thumbprint nextHash;
                // Each call waits up to 500 ms at a time for the reader task, so sending starts
                // before the mirror has finished listing files.
                while ((nextHash = GetNextThumbprintFromQueue()) != null && !Terminated)
                {
                    var entry = dataIndex.GetEntry(nextHash);
                    if (entry == null)
                    {
                        LogTrace("Entry requested by MirrorServer is not in data index: {0}", nextHash);
                        // A missing entry gets a meta block with FileNotFound=True and no data
                        // block.
                        bytesToSend = ("Thumbprint=" + nextHash.Value.ToBase64() + "\r\nFileNotFound=True").ToUtf8().CryptXor(xorValue);
                        stream.WriteInt64(bytesToSend.Length);
                        stream.Write(bytesToSend);
                        missingFiles++;
                        continue;
                    }
                    // When the mirror asks by a legacy thumbprint but only the modern one is
                    // stored, the pairing is kept so GetFileMeta can add MD5Thumbprint=.
                    if (nextHash.IsLegacyFormat && !entry.Thumbprint.IsLegacyFormat)
                    {
                        LogTrace("Legacy file requested by MirrorServer ({0}) is only available as {1}", nextHash, entry);
                        if (legacyHashMap == null) legacyHashMap = new Dictionary<Thumbprint, Thumbprint>(Thumbprint.Comparer);
                        legacyHashMap[entry.Thumbprint] = nextHash;
                    }
                    total = totalFileSize; //This file may have grown or shrunk, so we just track the total, since DataIndex estimated size might be based on file headers.
                    if (entry.IsSmallFile)
                    {
                        // Small files are deferred until half of IntraPlatformSendTimeout has
                        // passed since the last large file was sent; after that each one goes out
                        // at once until another large file restarts the timer.
                        if (timer.ElapsedMilliseconds < SSGlobals.Settings.IntraPlatformSendTimeout / 2) smallFilesToCopy.Add(entry);
                        else SendSmallFile(stream, entry, smallFileContainer);
                        continue;
                    }

                    var hashHex = entry.Thumbprint.GetFileName();
                    // An index entry whose file is gone from disk is reported as not found, like a
                    // missing index entry.
                    if (!Storage.FileSystem.Exists(Formatting.CombinePath(DataDir, hashHex)))
                    {
                        LogTrace("File requested by MirrorServer is not on disk: {0}", hashHex);
                        bytesToSend = ("Thumbprint=" + nextHash.Value.ToBase64() + "\r\nFileNotFound=True").ToUtf8().CryptXor(xorValue);
                        stream.WriteInt64(bytesToSend.Length);
                        stream.Write(bytesToSend);
                        missingFiles++;
                        continue;
                    }
                    long resumePos;
                    // resumePos is set when this file is in the resume list, and the data then
                    // starts at that offset.
                    bytesToSend = GetFileMeta(entry, out resumePos).ToUtf8().CryptXor(xorValue);
                    stream.WriteInt64(bytesToSend.Length);
                    stream.Write(bytesToSend);
                    try
                    {
                        using (var fs = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, hashHex)))
                        {
                            // The data length sent is the file length minus the resume offset;
                            // 10,000 bytes resumed at 4,000 sends 6,000.
                            if (resumePos > 0) fs.Position = resumePos;
                            stream.WriteInt64(fs.Length - resumePos);
                            LogTrace("Sending {0}-byte file {1}", fs.Length - resumePos, entry);
                            fs.CopyTo(stream, (p, t) => !Terminated);
                            totalDataSent += fs.Length - resumePos;
                        }
                        FilesSent++;
                        totalFilesSent++;
                        UpdateMessageFromFileCount();
                    }
                    catch (Exception ex)
                    {
                        LogException(NLog.LogLevel.Debug, string.Format(Properties.Resources.Unable_to_send_file_to_mirror_e, ex.Message), ex);
                        // A zero data length stands in for the file, and its size is removed from
                        // the progress total.
                        stream.WriteInt64(0);
                        missingFiles++;
                        total -= entry.LocalSize;
                    }
                    // Restarting after each large file, whether it was sent or failed, resets the
                    // small-file deferral window.
                    timer.Restart();
                }

                if (smallFilesToCopy.Count > 0)
                {
                    // Sending deferred small files in volume order makes the container reads run
                    // in ascending order.
                    smallFilesToCopy.Sort((p1, p2) => p1.VolumeId.CompareTo(p2.VolumeId));
                    foreach (var ie in smallFilesToCopy)
                    {
                        if (Terminated) return;
                        SendSmallFile(stream, ie, smallFileContainer);
                    }
                }
                // The zero length after the last file marks the end of the stream for the
                // receiver.
                stream.WriteInt64(0);
                if (!Terminated)
                    LogDebug("MirrorServer requested {0} ({1})",
                        fileCountStr,
                        totalFileSize.ToSizeString());
            }
            catch (Exception ex)
            {
                // Logged at Error and rethrown, so SyncDataFiles' finally still disposes the index
                // and stream.
                LogException(NLog.LogLevel.Error, "Error in SendDataFiles: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Sends one small file from the shared container: meta, then the Int64 length and the data
        /// read from its block.
        /// </summary>
        private void SendSmallFile(Stream stream, InstanceEntry indexEntry, SmallFileContainer smallFileContainer)
        {
            byte[] bytesToSend = GetFileMeta(indexEntry, out var resume).ToUtf8().CryptXor(xorValue);
            stream.WriteInt64(bytesToSend.Length);
            stream.Write(bytesToSend);
            byte[] sfdbData = null;
            try
            {
                // The block begins with a version byte that must be 1, then the file-name hash,
                // then an Int64 data length and the data.
                sfdbData = smallFileContainer.ReadSmallFile(indexEntry.VolumeId, out var length, null);
                var ms = new MemoryStream(sfdbData, 0, (int)length, false, true);
                var smfVersion = ms.ReadByte();
                if (smfVersion != 1)
                    throw new InvalidDataException(string.Format(Properties.Resources.Invalid_small_file_data_block_version_x_at_offset_y, smfVersion, indexEntry.VolumeId));

                var fileNameHash = ms.ReadBytes();
                // A hash that differs from the entry's file-name hash means the block belongs to
                // another file, and it is rejected.
                if (!indexEntry.Thumbprint.GetHashForFileName().ContentsEquals(fileNameHash))
                    throw new InvalidDataException(string.Format(Properties.Resources.Invalid_small_file_name_hash_x_found_at_offset_y, fileNameHash.GetBucketFileName(), indexEntry.VolumeId));

                var dataLength = ms.ReadInt64();
                stream.WriteInt64(dataLength);
                ms.CopyTo(stream, dataLength); //NOTE: do not use with timeout as it can take some time to CopyTo
                FilesSent++;
                totalFilesSent++;
                totalDataSent += dataLength;
                UpdateMessageFromFileCount();
            }
            catch (Exception ex)
            {
                LogException(NLog.LogLevel.Debug, string.Format(Properties.Resources.Unable_to_send_file_to_mirror_e, ex.Message), ex);
                // On any failure the zero length keeps the stream in step even though the meta was
                // already written.
                stream.WriteInt64(0);
                missingFiles++;
                total -= indexEntry.LocalSize;
            }
            finally
            {
                // The buffer is returned to the pool whether or not the send succeeded.
                if (sfdbData != null) BufferManager.ReturnBuffer(sfdbData);
            }
        }

        /// <summary>
        /// Generate meta data for file upload.
        /// </summary>
        private string GetFileMeta(InstanceEntry indexEntry, out long resumePos)
        {
            // Builds CRLF-terminated name=value lines: Total= at most once, Thumbprint=, then
            // MD5Thumbprint=, ResumeAt=, PrePatch= with DataLength=, and PrePatchSize= as each
            // applies.
            var fileMetaBuilder = new StringBuilder();
            resumePos = 0;
            // Clearing the flag here means only the first file after the list ends carries the
            // total.
            if (sendTotalSizeToMirror)
            {
                sendTotalSizeToMirror = false;
                fileMetaBuilder.Append("Total=");
                fileMetaBuilder.AppendLine(totalFileSize.ToInvariantString());
            }
            fileMetaBuilder.Append("Thumbprint=");
            fileMetaBuilder.AppendLine(indexEntry.Thumbprint.Value.ToBase64());
            // Present only when the mirror asked for this file by its legacy thumbprint.
            if (legacyHashMap != null && legacyHashMap.TryGetValue(indexEntry.Thumbprint, out Thumbprint md5))
            {
                fileMetaBuilder.Append("MD5Thumbprint=");
                fileMetaBuilder.AppendLine(md5.Value.ToBase64());
            }
            // PrePatch and DataLength lines are sent for legacy-format thumbprints and for resumed
            // files.
            var isPrePatchValid = indexEntry.Thumbprint.IsLegacyFormat;
            if (!indexEntry.IsSmallFile && resumableFiles != null)
            {
                var fileName = indexEntry.Thumbprint.GetFileName();
                // Resume entries are keyed by the temporary file name, and only large files can be
                // resumed.
                if (resumableFiles.TryGetValue(Storage.GetTempFileName(fileName), out resumePos))
                {
                    fileMetaBuilder.Append("ResumeAt=");
                    fileMetaBuilder.AppendLine(resumePos.ToInvariantString());
                    isPrePatchValid = true;
                }
            }

            if (isPrePatchValid)
            {
                fileMetaBuilder.Append("PrePatch=");
                // A non-patch file still gets an empty PrePatch= line.
                if (indexEntry.IsPatch) fileMetaBuilder.AppendLine(indexEntry.PrePatchThumbprint.Value.ToBase64());
                else fileMetaBuilder.AppendLine();
                fileMetaBuilder.AppendLine("DataLength=" + indexEntry.LocalSize.ToInvariantString());
            }

            // The base file's size is sent only when that base is in the data index.
            if (indexEntry.IsPatch)
            {
                var ppdLength = dataIndex.GetEntry(indexEntry.PrePatchThumbprint);
                if (ppdLength != null)
                {
                    fileMetaBuilder.Append("PrePatchSize=");
                    fileMetaBuilder.AppendLine(ppdLength.LocalSize.ToInvariantString());
                }
            }
            return fileMetaBuilder.ToString();
        }

        /// <summary>
        /// Takes the next queued thumbprint, waiting in 500 ms steps; it returns Empty once
        /// terminated or once the queue is complete and empty.
        /// </summary>
        private Thumbprint GetNextThumbprintFromQueue()
        {
            Thumbprint ret;
            // Cancelling the token makes TryTake throw OperationCanceledException instead of
            // returning false.
            while (!this.thumbprintsToSend.TryTake(out ret, 500, CancellationTokenSource.Token))
            {
                if (Terminated || this.thumbprintsToSend.IsCompleted) return Thumbprint.Empty;
                // Between waits the status text shows how many files were sent while more of the
                // list is awaited.
                this.message = FilesSent > 0
                    ? string.Format(Properties.Resources.Sent_x_files_waiting_for_list_of_additional_files, FilesSent.QuantStr(Properties.Resources.file))
                    : Properties.Resources.Waiting_for_list_of_required_files;
            }
            // Counts only thumbprints actually taken, so requested minus inspected is what was
            // never processed.
            filesInspectedCount++;
            return ret;
        }

        #region Send All Operations //Where we send all files

        /// <summary>
        /// Sends every file from allDataFiles by relative path, each as a meta block and a data
        /// block, resuming where a resume offset is known.
        /// </summary>
        private void SendAllFiles(Stream stream)
        {
            // The declared total leaves out bytes that resumed files will skip; for example a
            // total of 5 GB with 1 GB to resume is declared as 4 GB.
            byte[] bytesToSend = "AccountGuid={0}\r\nTotal={1}\r\nMeta={2}".FormatWith(AccountGuid, (total - resumeSize).ToInvariantString(), xorValue).ToUtf8();
            stream.WriteInt64(bytesToSend.Length);
            stream.Write(bytesToSend);
            foreach (var fi in this.allDataFiles)
            {
                if (Terminated) return;
                // The data index is left out of this stream.
                if (fi.Name.SameText("DataIndex.dat")) continue;

                // The path is relative to the data folder, skipping the separator after it, and is
                // also the key looked up in resumableFiles.
                string relativeFilePath = fi.FullPath.Substring(DataDir.Length + 1);

                long resumePos = 0;
                // A file not in the resume list keeps resumePos at 0 and is sent from the start.
                if (resumableFiles != null) resumableFiles.TryGetValue(relativeFilePath, out resumePos);
                bytesToSend = "FileName={0}{1}".FormatWith(relativeFilePath, resumePos > 0 ? "\r\nResumeAt=" + resumePos.ToInvariantString() : string.Empty).ToUtf8();
                stream.WriteInt64(bytesToSend.Length);
                stream.Write(bytesToSend);
                using (var fs = Storage.ReadUncachedFile(fi.FullPath))
                {
                    if (resumePos > 0) fs.Position = resumePos;
                    // As in SendDataFiles, the data length sent is the file length minus the
                    // resume offset.
                    stream.WriteInt64(fs.Length - resumePos);
                    fs.CopyTo(stream, (c, t) => !Terminated);
                    totalDataSent += fs.Length - resumePos;
                }
                FilesSent++;
                totalFilesSent++;
            }
            // A zero length after the last file ends the stream.
            stream.WriteInt64(0);
        }

        #endregion
    }
}
