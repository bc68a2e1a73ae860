/*
 * Synchronises one account's stored data files to a mirror server. Execute logs in, fetches the
 * mirror's list of required data files and calls SyncDataFiles in a bounded loop. Each round reads
 * a parameter segment and then does one of four things: send the data index, stream every file in
 * the data directory, stream only the thumbprints the mirror requests, or export files to a
 * catch-up folder. A background task fills a blocking collection with requested thumbprints while
 * the sending thread drains it. Counters such as FilesSent, totalFilesSent, missingFiles and
 * dataPosition are shared across rounds, and Finalise reports them in a mirror event.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen1
{
    /// <summary>
    /// Sends missing data files to a pair partner based on an account's data index.
    /// </summary>
    /// <seealso cref="SSTask" />
    public class MirrorSyncData : MirrorSyncBase
    {
        /// <summary>
        /// Captured when the task object is built, so the Duration reported by Finalise covers the
        /// whole task, login and every sync round included.
        /// </summary>
        readonly DateTime startTime = DateTime.UtcNow;
        /// <summary>
        /// Random.Next(1, 255) excludes its upper bound, so this byte is 1 to 254 and never zero.
        /// It is announced in the plain "Meta=" header and applied with CryptXor to each per-file
        /// metadata chunk in SendDataFiles and SendSmallFile, but not to headers or file contents.
        /// </summary>
        readonly byte xorValue = (byte)new Random().Next(1, 255);

        /// <summary>
        /// Set from the recursive data directory scan in the send-all path and enumerated later by
        /// SendAllFiles.
        /// </summary>
        IEnumerable<FileInformation> allDataFiles;
        /// <summary>
        /// Opened by GetValidDataIndex in each round and disposed in that round's finally block.
        /// CopyToCatchFile, SendDataFiles and GetFileMeta look entries up in it, so they must run
        /// while it is open.
        /// </summary>
        DataIndex dataIndex;
        /// <summary>
        /// Holds the mirror's "Files" parameter, where -1 means all files, 0 means nothing needed
        /// and a positive value is a count. WaitForFirstRequiredThumbprintToArrive then resets it
        /// to 0, and the reader thread increments it for each thumbprint received.
        /// </summary>
        int fileCount;
        /// <summary>
        /// filesRequestedCount counts thumbprints read from the mirror and filesInspectedCount
        /// counts those taken off the queue. Neither is reset between rounds, so Finalise logs
        /// totals for the whole task.
        /// </summary>
        int filesRequestedCount;
        int filesInspectedCount;
        string fileCountStr;
        int totalFilesSent;
        long totalSizeSent;
        /// <summary>
        /// Maps the thumbprint the data index holds to the legacy-format thumbprint the mirror
        /// asked for, so GetFileMeta can also report it as MD5Thumbprint.
        /// </summary>
        Dictionary<Thumbprint, Thumbprint> legacyHashMap;
        /// <summary>
        /// Reset at the start of every round, so Finalise and the warning after each round see only
        /// the latest round's count.
        /// </summary>
        int missingFiles;
        /// <summary>
        /// Sum of all resume offsets. SendAllFiles subtracts it from the announced Total because
        /// those bytes are not sent again.
        /// </summary>
        long resumeSize;
        /// <summary>
        /// Set once the mirror's thumbprint list ends. GetFileMeta then prefixes the next file's
        /// metadata with a Total= line.
        /// </summary>
        bool sendTotalSizeToMirror;
        /// <summary>
        /// Producer/consumer queue: AsyncReadListOfThumbprintsToSend adds to it on a background
        /// task, and GetNextThumbprintFromQueue takes from it on the sending thread.
        /// </summary>
        BlockingCollection<Thumbprint> thumbprintsToSend;
        long totalFileSize;
        /// <summary>
        /// Set just before the response stream is disposed. Any exception the reader task raises
        /// after that is logged at debug level and does not become AmbientException.
        /// </summary>
        bool disposingThumbprintStream;
        /// <summary>
        /// Only set when the mirror reports zero required files. Finalise reports it as up to date
        /// only if the task is also done.
        /// </summary>
        bool upToDate;
        /// <summary>
        /// True when the mirror's final total is 0. SendDataFiles then adds each found entry's
        /// LocalSize to totalFileSize, and GetFileMeta keeps sending the growing Total= with every
        /// file.
        /// </summary>
        bool mustCalculateTotal;
        /// <summary>
        /// Serialises counter updates from the concurrent copies in CopyToCatchUpDir.
        /// </summary>
        readonly object filesSentLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="MirrorSyncData"/> class.
        /// </summary>
        public MirrorSyncData()
        {
            // Every constructor sets the mirror log colour and the PairOut activity type, and ends
            // with ProhibitedTasks.
            LogContext["color"] = Globals.BaseSettings.MirrorColor;

            activityType = ActivityType.PairOut;
            
            message = Properties.Resources.Synchronising_backup_data_files;
            
            ProhibitedTasks();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MirrorSyncData"/> class.
        /// </summary>
        /// <param name="taskFile">The task file.</param>
        public MirrorSyncData(FileStream taskFile) : base(taskFile) 
        {
            LogContext["color"] = Globals.BaseSettings.MirrorColor;
            
            activityType = ActivityType.PairOut;

            // Only the task-file and account constructors turn on speed display. The parameterless
            // one sets an initial message instead.
            showProgressSpeed = true;

            ProhibitedTasks();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MirrorSyncData"/> class.
        /// </summary>
        /// <param name="account">The account.</param>
        public MirrorSyncData(string account)
        {
            LogContext["color"] = Globals.BaseSettings.MirrorColor;
            
            // Only this constructor passes the account to Initialise. It does so before the
            // activity fields are set.
            Initialise(account);
            
            activityType = ActivityType.PairOut;

            showProgressSpeed = true;

            ProhibitedTasks();
        }

        /// <summary>
        /// Hands back the bytes sent over all rounds, then decides whether to queue a mirror event.
        /// </summary>
        internal override void Finalise(out long dataSent)
        {
            dataSent = totalSizeSent;

            LogDebug("Requested = {0}, Inspected = {1}, Missing = {2}, DataSent = {3}, FilesSent = {4}, Up-to-date = {5}, Done = {6}",
                filesRequestedCount, filesInspectedCount, missingFiles, dataSent, totalFilesSent, upToDate, isTaskDone);

            // An event is queued when the always-queue setting is on, anything was sent, there are
            // no local settings, or the last recorded mirror is more than a day old. Example:
            // nothing sent and the last mirror was 12 hours ago gives no event; at 30 hours an
            // event is queued.
            if (SSGlobals.Settings.MirrorAlwaysQueueEvent || dataSent > 0 || totalFilesSent > 0 || localSettings == null || (DateTime.UtcNow - localSettings.LastMirrorDate).TotalDays > 1)
            {
                var mirrorEventArgs = new MirrorEventArgs
                {
                    AccountGuid = accountGuid,
                    AccountId = accountSettings?.AccountId,
                    GroupId = accountSettings?.GroupId,
                    DataSent = dataSent,
                    FilesSent = totalFilesSent,
                    FilesMissing = missingFiles,
                    Duration = DateTime.UtcNow.Subtract(startTime),
                    UpToDate = upToDate && isTaskDone,
                    MirrorGuid = SSGlobals.Settings.MirrorServerGuid
                };

                ssFactory.CreateEventManager().QueueEvent(mirrorEventArgs);

                // The date is refreshed only when an event is queued, so the one-day check counts
                // from the last queued event.
                if (localSettings != null)
                    localSettings.LastMirrorDate = DateTime.UtcNow;
            }
        }

        public override string ToString()
        {
            return Properties.Resources.Synchronising_backup_data_files;
        }

        /// <summary>
        /// Exits early, without logging in, when the account has no backups or no data on disk.
        /// Otherwise it loops over SyncDataFiles and logs out in the finally block.
        /// </summary>
        public override void Execute()
        {
            // The backup count serves both as the emptiness check and as the loop budget below.
            var backupCount = BackupInfo.GetBackups(BackupDir, null, false, false, false, true, true).Count;
            if (backupCount == 0)
            {
                logger.Debug("MirrorSyncData aborted, account does not have any backups");
                SkipDoneMessage = true;
                isTaskDone = true;
                return;
            }
            
            if (localSettings != null && localSettings.OnDiskSize == 0)
            {
                logger.Debug("MirrorSyncData aborted, account does not have any data");
                SkipDoneMessage = true;
                isTaskDone = true;
                return;
            }

            // A failed login returns without setting isTaskDone.
            if (!DoLogin())
                return;

            if (!CheckConversionStage())
            {
                SkipDoneMessage = true;
                isTaskDone = true;
                return;
            }

            try
            {
                message = Properties.Resources.Waiting_for_list_of_required_data_files;

                // This return lies inside the try block, so the finally block still logs the
                // account out.
                if (MirrorDataService == null)
                    return;

                StartTelemetryOperation("Sync Data (Gen1)", "Mirror");

                // The stream returned here is consumed by SyncDataFiles, which disposes it at the
                // end of the round.
                var dataFiles = MirrorDataService.GetDataFileList(AccountGuid, 0);

                // The first call is the only one allowed to send the data index, and it does not
                // use up the budget. Example: with 3 backups, SyncDataFiles runs at most 5 times;
                // the fifth true result hits the limit and breaks.
                int syncLoopsLeft = backupCount;
                bool firstLoop = true;
                // Catch-up exports run a single round, because a non-empty CatchupDir stops the
                // loop after one call.
                while (!Terminated && SyncDataFiles(dataFiles, firstLoop) && Formatting.IsNullOrEmpty(CatchupDir))
                {
                    if (syncLoopsLeft <= 0)
                    {
                        LogInfo(Properties.Resources.Max_number_of_mirror_loops_exceeded);
                        break;
                    }

                    if (firstLoop)
                        firstLoop = false;
                    else
                        syncLoopsLeft--;

                    dataFiles = MirrorDataService.GetDataFileList(AccountGuid, 0);
                }

                SkipDoneMessage = true;
            }
            catch (RemoteServerException ex)
            {
                // Only an account-locked failure on the mirror is treated as a postponement. Any
                // other remote error is rethrown after the logout.
                if (ex.ExceptionType != typeof(AccountLockedException).Name)
                    throw;

                Logger.Info(Properties.Resources.MirrorServer_postponed_the_mirror + ex.Message);
            }
            finally
            {
                activityManager.AccountLogout(this);
            }

            // The mirror server address is recorded only once the task has finished.
            if (!isTaskDone)
                return;

            var settings = LocalSettings;
            if (settings == null)
                return;

            // Save the mirror server's IP:port string to track when a new mirror server is configured.
            settings.LastMirrorServer = SSGlobals.Settings.MirrorIPAndPort;
        }

        /// <summary>
        /// Runs one sync round from one response stream. It returns true when Execute should fetch
        /// a fresh list and call again, either after the data index was sent or after files were
        /// sent without the throttle asking to continue.
        /// </summary>
        bool SyncDataFiles(Stream responseStream, bool canSendIndex)
        {
            LogDebug("MirrorSyncData started for generation 1 account");

            // Per-round counter. Finalise reads it from the last round only.
            missingFiles = 0;
            dataPosition = 0; // A round that ends before its progress starts adds nothing to totalSizeSent.
            bool doAgain = false;
            // The response is parsed as a sequence of segments, each with a two-byte length plus a
            // type. The first segment holds parameters and the second holds the thumbprint list.
            var responseStreamSegment = new SegmentStream(responseStream, SegmentHeaderFormat.TwoByteLengthPlusType, true);

            try
            {
                // Read the parameter block from the stream.
                if (!responseStreamSegment.MoveToNextSegment() || responseStreamSegment.Length == 0)
                    return false;

                // Parameters arrive as name=value text, and lookups ignore case.
                var paramDict = Conversion.ContentsAsString(responseStreamSegment).ToNameValueList(StringComparer.OrdinalIgnoreCase);

                // -2 marks an absent "Files" value, which is an error. -1 is a real value meaning
                // all files.
                fileCount = paramDict.GetValueOrDefault("Files", -2);

                if (fileCount == -2)
                    throw new ArgumentException(Properties.Resources.MirrorServer_did_not_provide_number_of_required_files);

                LogDebug("MirrorServer scanning through {0} files", fileCount);

                // Zero required files means the mirror already has everything, so the task
                // finishes as up to date.
                if (fileCount == 0)
                {
                    isTaskDone = true;
                    SkipDoneMessage = true;
                    upToDate = true;
                    return false;
                }
                
                string accountCatchupDir = null, accountCatchupFile = null;

                // In catch-up mode, output goes to CatchupDir/AccountGuid as a Data folder and a
                // Data.A5Files container instead of to the network.
                if (CatchupDir != null)
                {
                    accountCatchupFile = Formatting.CombinePaths(CatchupDir, AccountGuid, "Data.A5Files");
                    accountCatchupDir = Formatting.CombinePaths(CatchupDir, AccountGuid, "Data");

                    Directory.CreateDirectory(accountCatchupDir);
                }
                else if (fileCount == -1 && canSendIndex && SendDataIndexToMirror())
                {
                    SetMessageAndLog(Properties.Resources.Waiting_for_MirrorServer_to_process_data_index);
                    return true;
                }

                // Get resume file and size, if any.
                if (paramDict.TryGetValue("ResumeFile", out string resumeFile))
                {
                    // The resume point is moved back by RESUME_ROLLBACK_SIZE, and it is kept only
                    // if still positive. Example: ResumeAt 10,000,000 becomes 10,000,000 −
                    // RESUME_ROLLBACK_SIZE; a value at or below the rollback is dropped.
                    var resumeAt = paramDict.GetValueOrDefault("ResumeAt", 0L) - RESUME_ROLLBACK_SIZE;

                    if (resumeAt > 0)
                        resumableFiles = new SortedList<string, long> { { resumeFile, resumeAt } };
                }

                if (resumableFiles != null)
                    resumeSize = resumableFiles.Values.Sum();

                // A missing AvailableSpace defaults to long.MaxValue, so no space warning is
                // raised.
                long availableSpace = paramDict.GetValueOrDefault("AvailableSpace", long.MaxValue);

                // Send-all path: every file under DataDir is sent or exported, sized by the
                // account's on-disk total.
                if (fileCount == -1)
                {
                    var allFiles = Storage.FileSystem.GetEntries(DataDir, ReturnDirectories.None, SearchOption.AllDirectories);

                    totalFileSize = localSettings.OnDiskSize;
                    fileCountStr = Properties.Resources.all_files;

                    WarnIfNotEnoughSpaceOnMirror(availableSpace);

                    StartProgress(totalFileSize);
                    
                    if (accountCatchupDir != null)
                    {
                        message = Properties.Resources.Exporting_all_data_files_to_catch_up_folder;
                        LogInfo(Properties.Resources.Exporting_all_files_x_to_catch_up_folder_y, totalFileSize.ToSizeString(true), accountCatchupDir);

                        CopyToCatchUpDir(allFiles, accountCatchupDir);
                    }
                    else
                    {
                        message = Properties.Resources.Sending_all_data_files_to_MirrorServer;
                        LogInfo(Properties.Resources.Sending_all_files_x_to_MirrorServer_at_y, totalFileSize.ToSizeString(true), SSGlobals.Settings.MirrorIPAndPort);
                       
                        dataIndex = GetValidDataIndex("MirrorSyncData: Send all files");
                        allDataFiles = allFiles;

                        if (InSecureDataService != null)
                        {
                            Stream stream = null;

                            // SaveDataFiles supplies the outgoing stream through the ref
                            // parameter. The transaction is marked completed only if sending
                            // finishes without an exception.
                            using (var ssTransaction = InSecureDataService.SaveDataFiles(ref stream, accountSettings.Generation))
                            {
                                // The throttle limits the send rate and reports progress.
                                // AsyncWrite receives the expected length, or int.MaxValue when
                                // the total is unknown.
                                using (var request = new ThrottleStream(OnGetNewMaxBytesPerSecond, stream, true) { OnProgress = UpdateProgress })
                                using (var srcStream = new BufferStream(request.AsyncWrite(CancellationTokenSource.Token, false, totalFileSize < 0 ? int.MaxValue : totalFileSize, false), false))
                                {
                                    SendAllFiles(srcStream); // Send all files from our index to requesting Mirror

                                    // Read after sending: when set, the round counts as
                                    // unfinished, isTaskDone stays false and the round returns
                                    // false.
                                    doAgain = request.ReturnZeroOnNextRead;
                                }

                                ssTransaction.Completed = true;
                            }
                        }
                    }
                }
                else
                {
                    // The requested-files path needs a non-empty second segment holding the
                    // thumbprint list. Without one, the round ends with nothing sent.
                    if (!responseStreamSegment.MoveToNextSegment() || responseStreamSegment.Length == 0)
                        return false;

                    // -1 means the mirror did not give a byte total.
                    totalFileSize = paramDict.GetValueOrDefault("TotalFileSize", -1L);

                    WarnIfNotEnoughSpaceOnMirror(availableSpace);

                    fileCountStr = fileCount.QuantStr(Properties.Resources.@file);

                    dataIndex = GetValidDataIndex("MirrorSyncData: Send requested files");

                    if (accountCatchupFile != null)
                    {
                        message = fileCountStr;
                        LogInfo(Properties.Resources.Exporting_up_to_x_files_to_mirror_catch_up_folder_y, fileCountStr, accountCatchupDir);

                        // The catch-up folder gets its own copy of the data index alongside the
                        // exported files.
                        Storage.CopyFile(Formatting.CombinePath(DataDir, "DataIndex.dat"), Formatting.CombinePath(accountCatchupDir, "DataIndex.dat"));

                        StartProgress(totalFileSize);

                        WaitForFirstRequiredThumbprintToArrive(responseStreamSegment);

                        FilesSent = -1;
                        CopyToCatchFile(accountCatchupFile);

                        LogDebug("IsCompleted = {0}, IsAddingCompleted = {1}, Count = {2}", thumbprintsToSend.IsCompleted, thumbprintsToSend.IsAddingCompleted, thumbprintsToSend.Count);
                    }
                    else
                    {
                        // Small or unsized requests show progress as a file count. Larger ones
                        // show bytes through SendStarting. Example: 20 files shows a file count;
                        // 500 files totalling 2 GB shows bytes plus 150 per file.
                        if (fileCount < 50 || totalFileSize < 0)
                        {
                            StartProgress(fileCount, true, Properties.Resources.@file);
                        }
                        else
                        {
                            SendStarting(totalFileSize); // Initialise progress counter.
                        }
                        
                        WaitForFirstRequiredThumbprintToArrive(responseStreamSegment);

                        // The done message is suppressed unless at least one thumbprint arrived
                        // before the wait ended and the task is still running.
                        SkipDoneMessage = true;
                        if (fileCount > 0 && !Terminated)
                        {
                            SkipDoneMessage = false;

                            FilesSent = 0;

                            if (InSecureDataService != null)
                            {
                                Stream stream = null;

                                using (var ssTransaction = InSecureDataService.SaveDataFiles(ref stream, accountSettings.Generation))
                                {
                                    using (var request = new ThrottleStream(OnGetNewMaxBytesPerSecond, stream, true) { OnProgress = UpdateProgressOnWrite })
                                    using (var srcStream = new BufferStream(request.AsyncWrite(CancellationTokenSource.Token, false, totalFileSize < 0 ? int.MaxValue : totalFileSize, false), false))
                                    {
                                        SendDataFiles(srcStream); // Send all the requested files to Mirror
                                        
                                        doAgain = request.ReturnZeroOnNextRead;
                                    }

                                    ssTransaction.Completed = true;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // dataPosition is added in every outcome, including exceptions, so partial
                // transfers still count toward Finalise's DataSent.
                totalSizeSent += dataPosition;

                if (dataIndex != null)
                {
                    dataIndex.Dispose();
                    dataIndex = null;
                }

                // To avoid reporting an exception for closing the Stream while reading from it.
                disposingThumbprintStream = true;
                responseStreamSegment.Dispose();
            }

            if (missingFiles > 0)
                LogWarn(Properties.Resources.x_files_requested_by_MirrorServer_are_not_present_on_StorageServer, missingFiles.QuantStr(Properties.Resources.@file));

            // When the throttle asks to continue, the task stays unfinished.
            isTaskDone = !doAgain;  // Finish the task if this the PutLocal did not continue.

            // Return true if more data files need to be be transferred.
            return FilesSent > 0 ? !doAgain : false;
        }

        /// <summary>
        /// Starts the background reader and then polls every 500 ms. It returns once the first
        /// thumbprint is counted, the task is terminated, or the reader has stopped adding.
        /// fileCount is reset here because the reader thread increments it.
        /// </summary>
        void WaitForFirstRequiredThumbprintToArrive(SegmentStream thumbprintStream)
        {
            fileCount = 0;

            AsyncReadListOfThumbprintsToSend(thumbprintStream);

            while (fileCount == 0 && !Terminated && !thumbprintsToSend.IsAddingCompleted)
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Exports requested files into one container file. Large files are appended as they come
        /// off the queue. Small-file entries are only collected by VolumeId and copied afterwards
        /// in ascending order.
        /// </summary>
        void CopyToCatchFile(string accountCatchupFile)
        {
            using (var smallFileContainer = new SmallFileContainer(Storage.CreateUncachedFile(accountCatchupFile)))
            {
                var volumeIdList = new List<long>();

                // The loop stops at the empty thumbprint the queue returns when the list is
                // finished or the task is terminated.
                for (var thumbprint = GetNextThumbprintFromQueue(); !thumbprint.IsEmpty; thumbprint = GetNextThumbprintFromQueue())
                {
                    var indexEntry = dataIndex.GetEntry(thumbprint);

                    // A thumbprint missing from the index counts as a missing file and is not
                    // exported.
                    if (indexEntry != null)
                    {
                        if (indexEntry.IsSmallFile)
                        {
                            volumeIdList.Add(indexEntry.VolumeId);
                        }
                        else
                        {
                            // Large files are stored in bucket files named from the thumbprint's
                            // hash, and that same hash labels the appended entry.
                            var hash = indexEntry.Thumbprint.GetHashForFileName();

                            using (var fileStream = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, Storage.GetBucketFileName(hash))))
                            {
                                smallFileContainer.AppendSmallFile(fileStream, hash);
                                dataPosition += fileStream.Length;
                                totalFilesSent++;
                                FilesSent++;
                            }
                        }
                    }
                    else
                    {
                        missingFiles++;
                    }
                }

                // Sorting copies small files in VolumeId order from the account's small-file
                // container.
                volumeIdList.Sort();

                foreach (var volumeId in volumeIdList)
                {
                    long bytesCopied;

                    dataIndex.SmallFileContainer.CopyFile(volumeId, smallFileContainer, out bytesCopied);

                    dataPosition += bytesCopied;
                    FilesSent++;
                    totalFilesSent++;
                }
            }
        }

        /// <summary>
        /// Warns only. Example: 5 GB to send against 4 GB available gives a warning, while an
        /// unknown total of -1 does not.
        /// </summary>
        void WarnIfNotEnoughSpaceOnMirror(long availableSpace)
        {
            if (totalFileSize >= availableSpace)
                LogWarn(Properties.Resources.There_may_not_be_enough_space_on_the_MirrorServer_to_receive_x_since_only_y_seems_to_be_available, totalFileSize.ToSizeStringTrimmed(true), availableSpace.ToSizeStringTrimmed(true));
        }

        /// <summary>
        /// Creates a fresh queue for this round and starts a task that reads thumbprints until it
        /// meets an empty one or the task is terminated. CompleteAdding in the finally block
        /// guarantees the waiting and taking loops can end even if reading fails.
        /// </summary>
        void AsyncReadListOfThumbprintsToSend(SegmentStream thumbprintStream)
        {
            thumbprintsToSend = new BlockingCollection<Thumbprint>();
            fileCount = 0;

            Task.Factory.StartNew(stream =>
            {
                try
                {
                    // Read number list. An empty thumbprint signifies the end of the list.
                    using (var source = (Stream)stream)
                    {
                        while (!Terminated)
                        {
                            var thumbprint = ReadNextThumbprintFromStream(source);

                            if (thumbprint.IsEmpty)
                            {
                                // The final requested count replaces the earlier label once the
                                // list is complete.
                                fileCountStr = filesRequestedCount.QuantStr(Properties.Resources.@file);
                                break;
                            }

                            filesRequestedCount++;

                            thumbprintsToSend.Add(thumbprint);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures while the stream is still meant to be open become AmbientException.
                    // Failures caused by disposing the stream are logged at debug level only.
                    if (!disposingThumbprintStream)
                    {
                        LogException(LogLevel.Warn, string.Format(Properties.Resources.Exception_while_retrieving_list_of_files_from_Mirror_e, e.Message), e);
                        AmbientException = e;
                    }
                    else
                    {
                        LogException(LogLevel.Debug, string.Format(Properties.Resources.Exception_while_retrieving_list_of_files_from_Mirror_e, e.Message), e);
                    }
                }
                finally
                {
                    thumbprintsToSend.CompleteAdding();
                }
            }, thumbprintStream);
        }

        /// <summary>
        /// Copies every data file concurrently into the catch-up folder, keeping each file's path
        /// relative to DataDir. Progress advances by the bytes each copy reports.
        /// </summary>
        void CopyToCatchUpDir(IEnumerable<FileInformation> fileEntries, string accountCatchupDir)
        {
            try
            {
                fileEntries.ForEachConcurrently(true, ConcurrencyOptions, (file) =>
                {
                    if (file == null) return;
                    if (Terminated) throw new OperationCanceledException();

                    // Each file keeps its own last-reported count, so only the increase is added.
                    // Example: callbacks at 64 KB and then 128 KB each advance progress by 64 KB.
                    long oldPos = 0;

                    try
                    {
                        Storage.CopyFile(file.FullPath, Formatting.CombinePath(accountCatchupDir, file.FullPath.Substring(DataDir.Length + 1)), (bytesCopied, bytesTotal) =>
                        {
                            AdvancePositionThreadSafe(bytesCopied - oldPos);
                            oldPos = bytesCopied;
                            // Returning false from the callback stops the copy once the task is
                            // terminated.
                            return !Terminated;
                        });
                    }
                    catch (FileNotFoundException)
                    {
                    }

                    // Reached even when the file vanished since the scan, so a skipped file still
                    // counts as sent. The lock is needed because copies run in parallel.
                    lock (filesSentLock)
                    {
                        FilesSent++;
                        totalFilesSent++;
                    }

                    UpdateMessageFromFileCountForCatchup();
                });
            }
            catch (Exception)
            {
                if (!Terminated)
                    throw;
            }
        }

        /// <summary>
        /// Sends DataIndex.dat, and HashMap.dat if it exists, to the mirror. Each part is written
        /// as an int64 length followed by bytes: UTF-8 metadata first, then the index, then the
        /// hash map or a 0 length. Returns false only when the index file is absent.
        /// </summary>
        bool SendDataIndexToMirror()
        {
            var dataIndexFileName = Formatting.CombinePath(DataDir, "DataIndex.dat");
            var dataIndexEntry = Storage.FileSystem.GetEntry(dataIndexFileName);

            if (dataIndexEntry == null)
                return false;

            this.StartProgress(dataIndexEntry.Size);

            SetMessageAndLog(Properties.Resources.Sending_data_index_x_to_MirrorServer_at_y, total.ToSizeString(true), SSGlobals.Settings.MirrorIPAndPort);

            if (InSecureDataService != null) // Send Data Index file to Mirror
            {
                Stream stream = null;

                using (var ssTransaction = InSecureDataService.SaveDataIndex(ref stream))
                {
                    var metaString = "AccountGuid=" + AccountGuid + "\r\nTotal=" + Conversion.ToInvariantString(total);
                    
                    // When a data key is cached for the account, it is encrypted with AES-GCM. The
                    // key is the SHA-256 of the UTF-8 text "accountGuid@mirrorServerGuid", and the
                    // result is sent as Base64 in DataKeyEnc.
                    if (SSGlobals.DataKeyCache.TryGetValue(accountGuid, out dataKey) && dataKey != null)
                    {
                        var key = Conversion.ToUtf8(accountGuid + "@" + SSGlobals.Settings.MirrorServerGuid).ToSHA256Hash();
                        var dataKeyEnc = Conversion.ToBase64(dataKey.EncryptWithAesGCM(key));
                        metaString += "\r\nDataKeyEnc=" + dataKeyEnc;
                    }

                    var chunkBytes = Conversion.ToUtf8(metaString);

                    stream.WriteInt64(chunkBytes.Length);

                    stream.Write(chunkBytes);

                    using (var dataIndexStream = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, "DataIndex.dat")))
                    {
                        stream.WriteInt64(dataIndexStream.Length);
                        // Progress follows the bytes copied. The hash map copy below restarts
                        // dataPosition from zero.
                        dataIndexStream.CopyTo(stream, (bytesSoFar, total) =>
                        {
                            dataPosition = bytesSoFar;
                            return !Terminated;
                        });
                    }

                    if (File.Exists(Formatting.CombinePath(DataDir, "HashMap.dat")))
                    {
                        using (var hashMapStream = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, "HashMap.dat")))
                        {
                            stream.WriteInt64(hashMapStream.Length);
                            hashMapStream.CopyTo(stream, (bytesSoFar, total) =>
                            {
                                dataPosition = bytesSoFar;
                                return !Terminated;
                            });
                        }
                    }
                    else
                    {
                        stream.WriteInt64(0);
                    }

                    ssTransaction.Completed = true;
                }
            }

            this.StopProgress();

            return true;
        }

        /// <summary>
        /// Sets the status text and restarts progress with 150 bytes added per file. Example:
        /// 10,000,000 bytes and 200 files give a total of 10,030,000.
        /// </summary>
        void SendStarting(long bytesToSend)
        {
            UpdateMessageFromFileCount();

            if (bytesToSend >= 0 && Formatting.IsNullOrEmpty(CatchupDir))
                LogInfo(Properties.Resources.Sending_x_files_to_MirrorServer_at_y, fileCountStr, SSGlobals.Settings.MirrorIPAndPort);

            StartProgress(bytesToSend + fileCount * 150);
        }

        /// <summary>
        /// Reads one-byte-length-prefixed records. A 4-byte record is a scan position report and is
        /// skipped over. An 8-byte record carries the final byte total and ends the list. Any other
        /// non-empty record is a thumbprint. An empty record or end of stream also ends the list.
        /// </summary>
        Thumbprint ReadNextThumbprintFromStream(Stream stream)
        {
            try
            {
                var thumbprintArray = stream.ReadBytes(SegmentHeaderFormat.OneByteLength);

                // This is the is the current data position scanned by the Mirror (-ve for entires scanned).
                while (thumbprintArray.Length == 4) // This is send every 4 seconds
                {
                    var position = ByteOrderConverter.ToInt32(thumbprintArray, 0);
                    
                    this.LogTrace("Data index scanning position received from MirrorServer: {0}", position);

                    // A negative position is the number of index entries scanned so far. Example:
                    // -1200 restarts progress as 1,200 files.
                    if (position < 0)
                    {
                        this.StartProgress(-position, true, Properties.Resources.@file);
                    }
                    else if (speedItemsNotSize)
                    {
                        dataPosition = position;
                    }

                    thumbprintArray = stream.ReadBytes(SegmentHeaderFormat.OneByteLength);
                }

                if (thumbprintArray.Length == 8) // This is send after all entries have been scanned and nothing is in transit
                {
                    totalFileSize = ByteOrderConverter.ToInt64(thumbprintArray, 0);
                    fileCountStr = filesRequestedCount.QuantStr(Properties.Resources.@file);
                    // A final total of 0 means the mirror did not size the request. Sizes are then
                    // summed while sending, and Total= is sent with every file.
                    mustCalculateTotal = totalFileSize == 0;
                    LogDebug("Completed scan of {0} on MirrorServer ({1}, resuming {2})", fileCountStr, totalFileSize.ToSizeStringTrimmed(true), resumeSize.ToSizeStringTrimmed(true));
                    if (speedItemsNotSize)
                    {
                        SendStarting(totalFileSize);
                    }
                    else // If showing actual bytes and we don't know the byte total, don't reset the progress bytes counter.
                    {
                        // In byte mode, the bytes already counted and the start time survive
                        // SendStarting's restart, so the speed display keeps its history.
                        var dataPos = dataPosition;
                        var startTime = ProgressStartTime;
                        SendStarting(totalFileSize);
                        dataPosition = dataPos;
                        ProgressStartTime = startTime;
                    }

                    // The next file's metadata will carry the final Total.
                    sendTotalSizeToMirror = true;
                    return Thumbprint.Empty;
                }

                if (thumbprintArray.Length != 0)
                {
                    if (speedItemsNotSize)
                        SendStarting(-1);

                    // Incremented on the reader thread. WaitForFirstRequiredThumbprintToArrive
                    // polls this value.
                    fileCount++;
                    UpdateMessageFromFileCount();
                    return new Thumbprint(thumbprintArray);
                }
            }
            catch (EndOfStreamException ex)
            {
                // This is meant to happen at the end of the stream, so only print a warning.
                LogWarn(ex.Message);
                // Note that this exception can escape the SegementStream.
            }

            // Reached on an empty record or end of stream. Both still mark the total to be sent
            // with the next file.
            sendTotalSizeToMirror = true;
            
            return Thumbprint.Empty;
        }

        /// <summary>
        /// For a counted request, the remaining figure is fileCount minus FilesSent. Example: 120
        /// files with 45 sent shows 75 remaining.
        /// </summary>
        void UpdateMessageFromFileCount()
        {
            if (fileCount == -1)
            {
                message = FilesSent <= 0
                    ? Properties.Resources.Sending_all_files
                    : string.Format(Properties.Resources.Sent_x_files, FilesSent.ToString("N0"));
            }
            else
            {
                if (FilesSent <= 0)
                {
                    message = string.Format(Properties.Resources.Sending_x_files, fileCount.QuantStr(Properties.Resources.@file));
                }
                else
                {
                    message = string.Format(Properties.Resources.Sending_x_files_y_remaining, fileCount.QuantStr(Properties.Resources.@file), (fileCount - FilesSent).ToString("N0"));
                }
            }
        }

        void UpdateMessageFromFileCountForCatchup()
        {
            if (fileCount == -1)
            {
                message = FilesSent > 0
                    ? string.Format(Properties.Resources.Exported_x_files, FilesSent.ToString("N0"))
                    : Properties.Resources.Exporting_all_files;
            }
            else
            {
                message = FilesSent > 0
                    ? string.Format(Properties.Resources.Exporting_x_files_y_remaining, fileCount.QuantStr(Properties.Resources.@file), (fileCount - FilesSent).ToString("N0"))
                    : string.Format(Properties.Resources.Exporting_x_files, fileCount.QuantStr(Properties.Resources.@file));
            }
        }

        /// <summary>
        /// Writes the requested files to the mirror. First comes a header with Total=-1 and the XOR
        /// byte. Each file then gets an int64 length plus XORed metadata, followed by an int64
        /// content length plus the bytes. Files that cannot be found get a FileNotFound chunk with
        /// no content. A 0 length ends the stream.
        /// </summary>
        void SendDataFiles(Stream stream)
        {
            try
            {
                // Start with request metadata.
                var chunkBytes = Conversion.ToUtf8("AccountGuid=" + AccountGuid + "\r\n"
                    + "AccountName=" + GroupAccountName + "\r\n"
                    + "Total=-1" + "\r\n"
                    + "Meta=" + xorValue);

                stream.WriteInt64(chunkBytes.Length);
                stream.Write(chunkBytes);

                var smallFilesToSend = new List<InstanceEntry>();
                var smallFileContainer = dataIndex.SmallFileContainer;
                Thumbprint thumbprint;
                var timer = Stopwatch.StartNew();
                while ((thumbprint = GetNextThumbprintFromQueue()) != null && !Terminated)
                {
                    var indexEntry = dataIndex.GetEntry(thumbprint);

                    // Files the index does not hold are reported back by thumbprint, so the mirror
                    // learns they are not here.
                    if (indexEntry == null)
                    {
                        this.LogTrace("Entry requested by MirrorServer is not in data index: {0}", thumbprint);

                        var message = "Thumbprint=" + Conversion.ToBase64(thumbprint.Value) + "\r\n";
                        message += "FileNotFound=True";

                        chunkBytes = Conversion.ToUtf8(message).CryptXor(xorValue);

                        stream.WriteInt64(chunkBytes.Length);
                        stream.Write(chunkBytes);

                        missingFiles++;
                        continue;
                    }

                    // A legacy-format request matched by a newer entry is remembered, so
                    // GetFileMeta can echo the requested thumbprint as MD5Thumbprint.
                    if (thumbprint.IsLegacyFormat && !indexEntry.Thumbprint.IsLegacyFormat)
                    {
                        this.LogTrace("Legacy file requested by MirrorServer ({0}) is only available as {1}", thumbprint, indexEntry);

                        if (legacyHashMap == null)
                            legacyHashMap = new Dictionary<Thumbprint, Thumbprint>(Thumbprint.Comparer);

                        this.legacyHashMap[indexEntry.Thumbprint] = thumbprint;
                    }

                    if(mustCalculateTotal)
                    {
                        totalFileSize += indexEntry.LocalSize;
                        total = totalFileSize;
                    }

                    // Small files are deferred and batched while less than half of
                    // IntraPlatformSendTimeout has passed since the loop started or the last large
                    // file went out. Example: with 60,000 ms, a small file taken within 30 s is
                    // deferred; later ones are sent at once.
                    if (indexEntry.IsSmallFile)
                    {
                        // Defer and optimise while there's plenty of time, otherwise send immediately
                        if (timer.ElapsedMilliseconds < SSGlobals.Settings.IntraPlatformSendTimeout / 2)
                        {
                            smallFilesToSend.Add(indexEntry);
                        }
                        else
                        {
                            SendSmallFile(stream, indexEntry, smallFileContainer);
                        }

                        continue;
                    }

                    var fileName = indexEntry.Thumbprint.GetFileName();

                    if (!Storage.FileSystem.Exists(Formatting.CombinePath(DataDir, fileName)))
                    {
                        this.LogTrace("File requested by MirrorServer is not on disk: {0}", fileName);
                        chunkBytes = Conversion.ToUtf8("Thumbprint=" + Conversion.ToBase64(thumbprint.Value) + "\r\nFileNotFound=True").CryptXor(xorValue);

                        stream.WriteInt64(chunkBytes.Length);
                        stream.Write(chunkBytes);

                        missingFiles++;
                        continue;
                    }

                    // resumePos is non-zero only when the mirror named this file's temp name as
                    // resumable.
                    chunkBytes = Conversion.ToUtf8(GetFileMeta(indexEntry, out long resumePos)).CryptXor(xorValue);

                    stream.WriteInt64(chunkBytes.Length);
                    stream.Write(chunkBytes);

                    try
                    {
                        using (var filestream = Storage.ReadUncachedFile(Formatting.CombinePath(DataDir, fileName)))
                        {
                            if (resumePos > 0)
                                filestream.Position = resumePos;

                            // Only the bytes after the resume point are sent. Example: a
                            // 1,000,000-byte file resumed at 400,000 sends 600,000.
                            stream.WriteInt64(filestream.Length - resumePos);

                            this.LogTrace("Sending {0}-byte file {1}", filestream.Length - resumePos, indexEntry);

                            filestream.CopyTo(stream, (bytesSoFar, total) => !Terminated);
                        }
                        
                        FilesSent++;
                        totalFilesSent++;

                        UpdateMessageFromFileCount();
                    }
                    catch (Exception ex)
                    {
                        LogException(LogLevel.Debug, string.Format(Properties.Resources.Unable_to_send_file_to_mirror_e, ex.Message), ex);

                        stream.WriteInt64(0);
                        missingFiles++;

                        this.total -= indexEntry.LocalSize;
                    }

                    // The timer restarts only after large files, which sets the deferral window
                    // for small files.
                    timer.Restart();
                }

                if (smallFilesToSend.Count > 0)
                {
                    // Try sorting to take advantage of OS cache. This might not always reduce disk thrashing.
                    smallFilesToSend.Sort((p1, p2) => p1.VolumeId.CompareTo(p2.VolumeId));

                    foreach (var indexEntry in smallFilesToSend)
                    {
                        // A termination here ends the method without writing the 0 end marker.
                        if (Terminated) return;

                        SendSmallFile(stream, indexEntry, smallFileContainer);
                    }
                }

                // An empty thumbprint signifies the end of the list.
                stream.WriteInt64(0);

                if (!Terminated)
                    LogInfo("MirrorServer requested {0} ({1})", fileCountStr, totalFileSize.ToSizeString(true));
            }
            catch (Exception e)
            {
                LogException(LogLevel.Error, "Error in SendDataFiles: " + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Sends one small file from the container. The metadata goes first. The stored block must
        /// start with version byte 1, then a one-byte-length hash equal to the thumbprint's file
        /// name hash, then an int64 length. The data after that is copied with a matching length
        /// prefix.
        /// </summary>
        void SendSmallFile(Stream stream, InstanceEntry indexEntry, SmallFileContainer smallFileContainer)
        {
            var chunkBytes = Conversion.ToUtf8(GetFileMeta(indexEntry, out long resumePos)).CryptXor(xorValue);

            stream.WriteInt64(chunkBytes.Length);
            stream.Write(chunkBytes);

            byte[] buffer = null;

            try
            {
                long dataLength;
                buffer = smallFileContainer.ReadSmallFile(indexEntry.VolumeId, out dataLength);
                // The pooled buffer can be longer than the block, so the stream is limited to
                // dataLength.
                var innerStream = new MemoryStream(buffer, 0, (int)dataLength, false, true);

                var version = innerStream.ReadByte(); // Version

                if (version != 1)
                {
                    throw new InvalidDataException(string.Format(Properties.Resources.Invalid_small_file_data_block_version_x_at_offset_y, version, indexEntry.VolumeId));
                }

                var hashHeader = innerStream.ReadBytes(SegmentHeaderFormat.OneByteLength);

                if (!hashHeader.ContentsEquals(indexEntry.Thumbprint.GetHashForFileName()))
                {
                    throw new InvalidDataException(string.Format(Properties.Resources.Invalid_small_file_name_hash_x_found_at_offset_y, Storage.GetBucketFileName(hashHeader), indexEntry.VolumeId));
                }

                var innerLength = innerStream.ReadInt64();
                stream.WriteInt64(innerLength);

                innerStream.CopyTo(stream, innerLength);

                FilesSent++;
                totalFilesSent++;

                UpdateMessageFromFileCount();
            }
            catch (Exception ex)
            {
                // Since the metadata is already out, a 0 length tells the mirror no content
                // follows. Any failure from the read checks onward takes this path.
                LogException(LogLevel.Debug, string.Format(Properties.Resources.Unable_to_send_file_to_mirror_e, ex.Message), ex);

                stream.WriteInt64(0);
                missingFiles++;

                this.total -= indexEntry.LocalSize;
            }
            finally
            {
                // The pooled buffer goes back whether the block was sent or rejected.
                if (buffer != null)
                    BufferManager.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Builds the per-file metadata as name=value lines. Total is sent once, or with every file
        /// while the total is being calculated. Other lines cover the thumbprint, any legacy MD5
        /// thumbprint, and a resume offset for large files. For legacy or resumed entries, PrePatch
        /// and DataLength are added, and PrePatchSize is added when a patch's base entry exists.
        /// </summary>
        string GetFileMeta(InstanceEntry indexEntry, out long resumePos)
        {
            var metaString = new StringBuilder();

            resumePos = 0;

            if (sendTotalSizeToMirror)
            {
                if (!mustCalculateTotal)
                    sendTotalSizeToMirror = false;

                metaString.Append("Total=");
                metaString.AppendLine(totalFileSize.ToInvariantString());
            }

            metaString.Append("Thumbprint=");
            metaString.AppendLine(Conversion.ToBase64(indexEntry.Thumbprint.Value));

            if (this.legacyHashMap != null && legacyHashMap.TryGetValue(indexEntry.Thumbprint, out Thumbprint md5Thumbprint))
            {
                metaString.Append("MD5Thumbprint=");
                metaString.AppendLine(Conversion.ToBase64(md5Thumbprint.Value));
            }

            var hasLegacyHash = indexEntry.Thumbprint.IsLegacyFormat;

            if (!indexEntry.IsSmallFile && resumableFiles != null)
            {
                string fileName = indexEntry.Thumbprint.GetFileName();

                // Resumable entries are keyed by the temp file name, so the thumbprint's file name
                // is converted before the lookup.
                if (resumableFiles.TryGetValue(Storage.GetTempFileName(fileName), out resumePos))
                {
                    metaString.Append("ResumeAt=");
                    metaString.AppendLine(resumePos.ToInvariantString());

                    // Resuming always brings in the PrePatch and DataLength lines, even for
                    // non-legacy thumbprints.
                    hasLegacyHash = true;
                }
            }

            if (hasLegacyHash)
            {
                metaString.Append("PrePatch=");
                if (indexEntry.IsPatch)
                    metaString.AppendLine(Conversion.ToBase64(indexEntry.PrePatchThumbprint.Value));
                else
                    metaString.AppendLine();

                metaString.AppendLine("DataLength=" + indexEntry.LocalSize.ToInvariantString());
            }

            if(indexEntry.IsPatch)
            {
                var indexEntryPrepatch = dataIndex.GetEntry(indexEntry.PrePatchThumbprint);

                if(indexEntryPrepatch != null)
                {
                    metaString.Append("PrePatchSize=");
                    metaString.AppendLine(indexEntryPrepatch.LocalSize.ToInvariantString());
                }
            }

            return metaString.ToString();
        }

        /// <summary>
        /// Waits in 500 ms steps for the next requested thumbprint and updates the status text
        /// while waiting. It returns Empty once the task is terminated or the queue is both
        /// complete and drained. If the cancellation token fires, TryTake throws
        /// OperationCanceledException.
        /// </summary>
        Thumbprint GetNextThumbprintFromQueue()
        {
            Thumbprint thumbprint;

            while (!thumbprintsToSend.TryTake(out thumbprint, 500, CancellationTokenSource.Token))
            {
                if (Terminated || thumbprintsToSend.IsCompleted)
                {
                    return Thumbprint.Empty;
                }

                this.message = FilesSent > 0
                    ? string.Format(Properties.Resources.Sent_x_files_waiting_for_list_of_additional_files, FilesSent.QuantStr(Properties.Resources.@file))
                    : Properties.Resources.Waiting_for_list_of_required_files;
            }

            filesInspectedCount++;
            return thumbprint;
        }

        /// <summary>
        /// Streams every file under DataDir except DataIndex.dat, each as an int64 length plus
        /// plain FileName/ResumeAt metadata, then an int64 content length plus the bytes. A 0
        /// length ends the stream. The header's Total excludes resumed bytes. Example: total
        /// 8,000,000 with resumeSize 1,500,000 announces 6,500,000.
        /// </summary>
        void SendAllFiles(Stream stream)
        {
            // Start with request metadata. Note that a total of 0 files still requests that the backup index is sent.
            var chunkBytes = Conversion.ToUtf8("AccountGuid=" + AccountGuid + "\r\n"
                    + "Total=" + (total - resumeSize).ToInvariantString() + "\r\n"
                    + "Meta=" + xorValue);

            stream.WriteInt64(chunkBytes.Length);
            stream.Write(chunkBytes);

            foreach (var fileInfo in allDataFiles)
            {
                // A termination ends the method without the 0 end marker.
                if (Terminated) return;

                if (Comparison.SameText(fileInfo.Name, "DataIndex.dat")) // Already sent
                    continue;

                // The path relative to DataDir drops the directory and its separator. It names the
                // file for the mirror and is the key for resume lookups.
                var localPath = fileInfo.FullPath.Substring(DataDir.Length + 1);

                long resumePos = 0;
                resumableFiles?.TryGetValue(localPath, out resumePos);

                chunkBytes = Conversion.ToUtf8("FileName=" + localPath + (resumePos > 0 ? "\r\nResumeAt=" + resumePos.ToInvariantString() : string.Empty));

                stream.WriteInt64(chunkBytes.Length);
                stream.Write(chunkBytes);

                using (var filestream = Storage.ReadUncachedFile(fileInfo.FullPath))
                {
                    if (resumePos > 0)
                        filestream.Position = resumePos;

                    stream.WriteInt64(filestream.Length - resumePos);

                    filestream.CopyTo(stream, (bytesSoFar, total) => !Terminated);
                }

                FilesSent++;
                totalFilesSent++;
            }

            stream.WriteInt64(0);
        }
    }
}
