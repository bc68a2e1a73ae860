using System;
using System.Collections.Generic;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Renvinex.StoragePlatform.Indexing;
using System.Threading;
using Garmevan.StoragePlatform.Common;
using Renvinex.Utilities.Strings;
using NLog;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.Common.Events;
using System.Diagnostics;
using System.Linq;
using System.Collections.Concurrent;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Microsoft.ApplicationInsights;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities;
using System.IO;
using GCUtils = Renvinex.Utilities.GCUtils;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore
{
    /// <summary>
    /// Restore agent for one session. It validates the data index once, then serves file data on
    /// request from a per-thumbprint cache of open streams until the session goes idle or is
    /// cancelled.
    /// </summary>
    public class RestoreAgent : BackgroundTaskGen3
    {
        readonly RestoreType restoreType;
        readonly string restoreTypeDetail;
        readonly SPHttpSession session;
        /// <summary>
        /// Maps each thumbprint to every open stream for that file. Several streams can exist at
        /// once, each at its own position, so concurrent range requests do not seek one shared
        /// stream back and forth. Lock the dictionary before the list, and the list before an
        /// entry.
        /// </summary>
        Dictionary<Thumbprint, List<CachedDataFile>> dataFileCache = new Dictionary<Thumbprint, List<CachedDataFile>>(Thumbprint.Comparer);
        /// <summary>
        /// Minimum gap between touches made through TouchAsNeeded. It stays zero except for
        /// InstantData, so for other types every call touches.
        /// </summary>
        TimeSpan touchDelay = TimeSpan.Zero;

        /// <summary>
        /// The overall DataIndex object reference for the task.
        /// This is a thread safe object, and used by all threads/streams/requests to access and validate data.
        /// </summary>
        DataIndex dataIndex;
        bool noChunkIndexFound;
        bool aborted;

        /// <summary>
        /// Largest number of streams seen cached for a single file. It is only used for logging.
        /// </summary>
        int maxListLength;
        ConcurrentBag<Restore> subTasks;

        /// <summary>
        /// Idle timeout for the restore service, in minutes.
        /// </summary>
        readonly int sessionTimeout;

        /// <summary>
        /// Restarted on every Touch. CheckTimeout compares its elapsed time against sessionTimeout
        /// to detect an idle session.
        /// </summary>
        readonly Stopwatch lastTouchInterval = Stopwatch.StartNew();

        /// <summary>
        /// Initialise the restore agent based on data provided in a negotiate with an SPB client.
        /// </summary>
        /// <param name='accGuid'>
        /// The account for the restore.
        /// </param>
        /// <param name='key'>
        /// Encryption key to be used in the restore.
        /// </param>
        public RestoreAgent(
            string accGuid,
            byte[] key,
            SPHttpSession httpSession,
            RestoreType restoreType,
            string restoreTypeDetail,
            int sessionTimeout,
            long totalSize = -1)
        {
            // InstantData sessions end by expiring rather than finishing, so no done message is
            // shown for them.
            SkipDoneMessage = restoreType == RestoreType.InstantDataService;
            LogContext["color"] = BaseSettings.RestoreColor;

            activityType = ActivityType.Restore;
            this.restoreType = restoreType;
            this.restoreTypeDetail = restoreTypeDetail;
            if (restoreType == RestoreType.TemporaryRestore)
            {
                ActivityRatePeriod = 2;
            }

            Logger = LogManager.GetLogger(restoreType.GetDescription());
            Initialise(accGuid);

            if (accountSettings.BackupOperator.HasValue)
            {
                if (accountSettings.BackupOperator.Value)
                {
                    var message = string.Format(Properties.Resources.x_is_not_possible_if_the_data_was_backed_up_using_Backup_Operator, GetTaskDescription());
                    LogError(message);
                    throw new ApplicationException(message);
                }
            }

            dataKey = key;
            session = httpSession;
            total = totalSize;
            // A zero or negative timeout falls back to the configured InstantData idle timeout, so
            // a missing value never ends a session immediately.
            this.sessionTimeout = sessionTimeout <= 0 ? SSGlobals.Settings.InstantDataIdleTimeout : sessionTimeout;

            var nonSecureConnection = Garmevan.StoragePlatform.Common.Globals.CallContext.SecureConnection ? string.Empty : Properties.Resources.using_non_secure_connection;

            if (restoreType == RestoreType.InstantDataService)
            {
                LogDebug(Properties.Resources.x_initiated_from_yaddress_msg, GetTaskDescription(), Garmevan.StoragePlatform.Common.Globals.CallContext.RemoteAddress, nonSecureConnection);
                // InstantData clients send many concurrent requests. Touches are throttled to at
                // most one per 30 seconds through TouchAsNeeded.
                touchDelay = TimeSpan.FromSeconds(30.0);
            }
            else
            {
                SetMessageAndLog(Properties.Resources.x_initiated_from_yaddress_msg, GetTaskDescription(), Garmevan.StoragePlatform.Common.Globals.CallContext.RemoteAddress, nonSecureConnection);
            }
        }

        public override bool Hidden => restoreType == RestoreType.InstantDataService;

        public override string GetTaskDescription()
        {
            switch (restoreType)
            {
                case RestoreType.Gen2PermanentRecovery:
                    return "Permanent Recovery";
                case RestoreType.TemporaryRestore:
                    return "Temporary Access";
                case RestoreType.Gen2FullSystemRecovery:
                    return "Full System Recovery";
                case RestoreType.InstantDataService:
                    return "InstantData Service";
            }
            return "Unknown";
        }

        protected override void LogStartMessage()
        {
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Restore.RestoreAgent"/> ready for data requests.
        /// </summary>
        /// <value><c>true</c> if ready for data requests; otherwise, <c>false</c>.</value>
        public bool ReadyForDataRequests { get; private set; }

        /// <summary>
        /// Execute the task (blocking)
        /// </summary>
        public override void Execute()
        {
            base.Execute();
            if (dataKey == null)
            {
                LogError(Properties.Resources.Unable_to_perform_a_local_restore_without_an_encryption_key);
                SkipDoneMessage = true;
                return;
            }

            long wipTotal = total;

            // Assigning the field inside the using makes the index visible to GetDataChunk and
            // Ready. The index is disposed when the serving loop ends.
            using (var index = dataIndex = GetValidDataIndex(nameof(RestoreAgent)))
            {
                // Set IS_DONE to true, since we're 100% sure the indexes checked our 
                // out OK (otherwise the task would be aborted before this point)
                isTaskDone = true;

                var legacyEntries = dataIndex.GetAllEntriesWhere(entry => entry.Thumbprint.IsLegacyFormat);
                string validationError = null;
                if (legacyEntries.Any(entry => entry.Thumbprint.IsLegacyFormat))
                {
                    validationError = Properties.Resources.V5_data_is_not_supported_for_InstantData__Perform_a_roll_up_of_all_data_and_try_again;
                }
                else if (legacyEntries.Count > 0)
                {
                    validationError = Properties.Resources.InstantData_does_not_support_data_backed_up_with_clients_older_than_v7_0_3_;
                }

                if (validationError != null)
                {
                    LogError(validationError);
                    SkipDoneMessage = true;
                    throw new InvalidDataException(validationError);
                }

                if (restoreType == RestoreType.Gen2PermanentRecovery)
                {
                    message = restoreType.GetDescription() + " Idle";
                }
                else
                {
                    message = restoreType.GetDescription();
                }

                // Data requests are accepted only after validation and progress start.
                // GetDataChunk relies on dataIndex already being set.
                StartProgress(wipTotal, false);
                ReadyForDataRequests = true;

                var cancelWaitHandle = CancellationTokenSource.Token.WaitHandle;
                // Serving loop. It wakes at least once per second to check idle timeout and
                // cancellation, aggregate sub-task progress, and trim the stream cache.
                for (; ; )
                {
                    
                    if (CheckTimeout())
                    {
                        break;
                    }

                    if (cancelWaitHandle.WaitOne(1000))
                    {
                        // Recheck the timeout so isTaskDone reflects an expiry that happened
                        // during the wait.
                        CheckTimeout(); // just in case...
                        break;
                    }

                    if (subTasks != null)
                    {
                        // Need to calculate total for InstantData restore here.
                        long subTasksTotal = 0;
                        int subTasksFilesSent = 0;
                        int subTasksDone = 0;

                        // Snapshot the bag so sub-tasks added concurrently do not disturb the
                        // sums. Progress is rebuilt from the sub-tasks on every pass rather than
                        // accumulated.
                        var subTasksArray = subTasks.ToArray();
                        foreach (var subTask in subTasksArray)
                        {
                            subTasksTotal += subTask.DataPosition;
                            subTasksFilesSent += subTask.FilesSent;
                            subTasksDone += subTask.Done ? 1 : 0;
                        }

                        dataPosition = subTasksTotal;
                        FilesSent = subTasksFilesSent;
                    }

                    // Check the status of the cache and clean up as needed
                    MaintainCache();
                }

                DateTime now = DateTime.UtcNow;
                // Floor of one second keeps the rate finite. For example, 5000 bytes sent in 0.2 s
                // gives 5000 bytes/s instead of 25000.
                double timeTaken = Math.Max(now.Subtract(ProgressStartTime).TotalSeconds, 1);
                var progress = Base.GetProgressTimeAndSpeed(ProgressStartTime, now, dataPosition, false);
                var fileSAndSize = Formatting.QuantStr(FilesSent, Properties.Resources.file);

                if (restoreType != RestoreType.Gen2PermanentRecovery)
                {
                    TimeSpan duration = now - ProgressStartTime;
                    if(restoreType == RestoreType.InstantDataService)
                    {
                        LogDebug("{0}, {1} sent in {2}", fileSAndSize, dataPosition.ToSizeString(), progress);
                        InstantDataServiceExpiredTelemetry(duration);
                    }
                    else if (restoreType == RestoreType.Gen2FullSystemRecovery && (subTasks == null || subTasks.Count == 0))
                    {
                        aborted = true;
                        SkipDoneMessage = true;
                    }
                    else
                    {
                        LogInfo("{0}, {1} sent in {2}", fileSAndSize, dataPosition.ToSizeString(), progress);
                        // The restore counts as aborted when fewer bytes were sent than the
                        // announced total. Full system recovery is exempt because its progress
                        // comes from sub-tasks.
                        aborted = (restoreType != RestoreType.Gen2FullSystemRecovery) && DataPosition < total;
                        ISSEventManager manager = ssFactory.CreateEventManager();
                        manager.QueueEvent(new RestoreEventArgs
                        {
                            AccountGuid = accountGuid,
                            AccountId = accountSettings?.AccountId,
                            GroupId = accountSettings?.GroupId,
                            BytesSentPerSec = restoreType == RestoreType.Gen2FullSystemRecovery ? BytesPerSec == 0 ? (long)(dataPosition / timeTaken) : BytesPerSec : 0,
                            ClientAddress = Garmevan.StoragePlatform.Common.Globals.CallContext.RemoteAddress,
                            FilesSending = FilesSent,
                            RestoreType = (int)restoreType,
                            RestoreCompleted = !aborted,
                            SizeSending = dataPosition,
                            Duration = duration,
                            RestoreTypeDetail = restoreTypeDetail
                        });
                    }

                    
                }
                else if (total > 0)
                {
                    // Permanent recovery with a known total that reaches this point never received
                    // a completion touch, so it is recorded as aborted.
                    aborted = true; // user may have navigated away before completion
                    LogInfo("{0}, {1} sent in {2}", fileSAndSize, dataPosition.ToSizeString(), progress);
                    // For telemetry we need to log a Restore event start and end, but the start event wouldn't have happened until the restore actually started.
                    // As such we go to achieve the same result, the end event contains the infomration we need.
                    ISSEventManager manager = ssFactory.CreateEventManager();
                    manager.QueueEvent(new RestoreEventArgs
                    {
                        AccountGuid = accountGuid,
                        AccountId = accountSettings?.AccountId,
                        GroupId = accountSettings?.GroupId,
                        BytesSentPerSec = BytesPerSec == 0 ? (long)(dataPosition / timeTaken) : BytesPerSec,
                        ClientAddress = Garmevan.StoragePlatform.Common.Globals.CallContext.RemoteAddress,
                        FilesSending = FilesSent,
                        RestoreType = (int)restoreType,
                        RestoreCompleted = false,
                        Message = "Restore was aborted",
                        SizeSending = dataPosition,
                        Duration = now - ProgressStartTime,
                        RestoreTypeDetail = restoreTypeDetail
                    });
                }
            }
            LogDebug("Max number of cached streams per file: {0}", maxListLength);
        }

        /// <summary>
        /// Sends one telemetry event when an InstantData session expires. Such sessions send no
        /// restore event.
        /// </summary>
        void InstantDataServiceExpiredTelemetry(TimeSpan duration)
        {
            Dictionary<string, string> props = new Dictionary<string, string>()
            {
                { "AccountGuid", accountGuid },
                { "ClientAddress", Garmevan.StoragePlatform.Common.Globals.CallContext.RemoteAddress },
                { "FileCount", FilesSent.ToInvariantString() },
                { "CompletionStatus", aborted ? "aborted" : "success" },
                { "FileSize", dataPosition.ToInvariantString() },
                { "Duration", duration.ToInvariantString() }
            };
            TelemetryClient client = new TelemetryClient(SPService.TelemetryConfiguration);
            client.TrackEvent(Properties.Resources.InstantData_Service_session_expired, props);
        }

        /// <summary>
        /// Returns true once no touch has arrived for longer than sessionTimeout minutes. In that
        /// case the task is marked not done.
        /// </summary>
        private bool CheckTimeout()
        {
            if (lastTouchInterval.Elapsed.TotalMinutes > sessionTimeout)
            {
                isTaskDone = false; // since we timed out (due to expiry or network failure) set complete to false
                return true;
            }

            return false;
        }

        /// <summary>
        /// Performs cache maintenance.
        /// Disposes and removes cached data files that are not in use and have been idle for longer than the idle timeout.
        /// </summary>
        private void MaintainCache()
        {
            try
            {
                List<Thumbprint> removed = new List<Thumbprint>();
                lock (dataFileCache)
                {
                    Thumbprint index;
                    List<CachedDataFile> bundles;
                    // Only the first dispose failure in a pass is logged, so one bad pass does not
                    // flood the log.
                    bool errorLogged = false;
                    for (var e = dataFileCache.GetEnumerator(); e.MoveNext();)
                    {
                        index = e.Current.Key;
                        bundles = e.Current.Value;
                        // Null lists are dropped from the dictionary along with emptied ones.
                        if (bundles == null)
                        {
                            removed.Add(index);
                            continue;
                        }

                        lock (bundles)
                        {
                            DateTime now = DateTime.UtcNow;
                            int idleTimeout = SSGlobals.Settings.InstantDataIdleTimeout;
                            int rm = bundles.RemoveAll(cachedDataFile =>
                            {
                                // Streams in use by a request are never removed, whatever their
                                // age.
                                if(cachedDataFile.InUse)
                                {
                                    return false;
                                }

                                if((now - cachedDataFile.LastAccessed).TotalMinutes > idleTimeout)
                                {
                                    if (cachedDataFile.DataStream != null)
                                    {
                                        try
                                        {
                                            cachedDataFile.DataStream.Dispose();
                                        }
                                        catch (Exception disposeEx)
                                        {
                                            if (!errorLogged)
                                            {
                                                errorLogged = true;
                                                LogException(LogLevel.Error, "Could not dispose cached file: " + disposeEx.Message, disposeEx);
                                            }
                                        }

                                        // Null the stream so any remaining reference sees it as
                                        // unusable rather than disposed.
                                        cachedDataFile.DataStream = null;
                                    }

                                    return true;
                                }

                                return false;
                            });
                            // Remove the key only when this pass emptied the list. A list that was
                            // already empty stays until a later pass removes something from it.
                            if (rm > 0 && bundles.Count == 0)
                            {
                                removed.Add(index);
                            }
                        }
                    }

                    // Keys are removed after enumeration because a dictionary cannot be modified
                    // while it is being enumerated.
                    foreach (var r in removed)
                    {
                        dataFileCache.Remove(r);
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Debug, "Error while maintaining file cache: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks whether the data index is valid.
        /// </summary>
        public bool Ready
        {
            get
            {
                return dataIndex != null;
            }
        }

        public override void Dispose()
        {
            // InstantData sessions always count as done on dispose, so their HTTP session is
            // deleted below.
            this.isTaskDone = isTaskDone || restoreType == RestoreType.InstantDataService;

            foreach (var bundles in dataFileCache.Values)
            {
                if (bundles != null)
                    foreach (var bundle in bundles)
                    {
                        try
                        {
                            lock (bundle)
                            {
                                if (bundle.DataStream != null)
                                {
                                    bundle.DataStream.Dispose();
                                    bundle.DataStream = null;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            this.LogException(LogLevel.Debug, "Could not dispose data file: " + ex.Message, ex);
                        }
                    }
            }
            // If this object was used to build a valid session key, remove it
            if (session != null && isTaskDone)
            {
                session.Context = null;
                ssFactory.CreateSessionManager().DeleteSession(session.SessionName);
            }
            if (!aborted) CancellationTokenSource = new CancellationTokenSource();
            base.Dispose();
        }

        /// <summary>
        /// Gets a requested chunk of data.
        /// </summary>
        /// <returns>The data chunk stream.</returns>
        /// <param name="thumbPrint">Thumb print to get chunk for.</param>
        /// <param name="start">Start.</param>
        /// <param name="stop">Stop.</param>
        public Stream GetDataChunk(Thumbprint thumbPrint, long start, long stop, out CompressionFormat compression)
        {
            try
            {
                long length = thumbPrint.Size;

                // Adjust ranges
                if (start < 0)
                    start = 0;
                else if (start > length)
                    start = length;

                if (stop < start)
                    stop = start;
                else if (stop > length)
                    stop = length;

                // The range is assumed to fit in an int, because it sizes a single buffer.
                int size = (int)(stop - start);

                // Send empty files
                compression = CompressionFormat.None;
                // An empty or fully clamped range returns an empty stream without touching the
                // index or the cache.
                if (size == 0)
                {
                    return Stream.Null;
                }

                InstanceEntry entry = dataIndex.GetValidEntry(thumbPrint);
                var ct = CancellationTokenSource.Token;

                // A whole-file request skips the cache. It reads the full stream once into a
                // pooled buffer and counts as one file sent.
                if (size == length)
                {
                    LogTrace("Serving full file as data chunk for {0}, range {1} to {2}, length = {3}", entry, start, stop, size);

                    var buffer = GCUtils.BufferManager.TakeBuffer(size);
                    // If we want the entire file then grab the full file stream and wrap with mem stream
                    // This avoids the resetting of the thread stream back to the start that happens with
                    // every read operation on a raw file stream in the line following this comment block.
                    using (DataFileGen3 dfile = new DataFileGen3(dataIndex, entry, ct))
                    using (var decompressedStream = dfile.GetResultingCompressedStream())
                        decompressedStream.ReadBuffer(buffer, 0, size);
                    AdvancePositionThreadSafe(size);
                    FilesSent++;

                    // The stream exposes exactly size bytes of the pooled buffer. The buffer may
                    // be longer than size.
                    return new MemoryStream(buffer, 0, size, false, true);
                }

                LogTrace("Serving data chunk for {0}, range {1} to {2}, length = {3}", thumbPrint, start, stop, size);

                CachedDataFile cachedDataFile = null;
                List<CachedDataFile> bundles;
                // Lock order is entry, then dictionary, then list. This keeps a concurrent first
                // request for the same file from creating a second list.
                lock (entry) // effectively locks it as well
                {
                    lock (dataFileCache)
                    {
                        // Do we have a cached thread for this thumbprint?
                        if (!dataFileCache.TryGetValue(thumbPrint, out bundles))
                        {
                            // No thread for this thumbprint yet
                            bundles = new List<CachedDataFile>(8);
                            dataFileCache[thumbPrint] = bundles;
                        
                            // A file is counted as sent once, when its first ranged request
                            // creates its cache list.
                            FilesSent++;
                        }
                    }

                    lock (bundles)
                    {
                        // Look for cached thread(s) from a previous request for the same file.
                        // Each thread is stuck to one specific DataFile/InstanceEntry combination.
                        // To avoid expensive file patching we can only reuse a cached thread if the DataFile/Patch combination
                        // is valid for both requests.
                        // Prefer the one at an earlier offset, but if not available, pick the one at the closest later offset.
                        CachedDataFile bestEarlier = null, bestLater = null;
                        foreach (var bundle in bundles)
                        {
                            lock (bundle)
                            {
                                if (!bundle.InUse && bundle.DataStream != null)
                                {
                                    long chunkPos = bundle.DataStream.Position;
                                    if (chunkPos == start)
                                    {
                                        cachedDataFile = bundle;
                                        break;
                                    }
                                    else if (chunkPos < start)
                                    {
                                        // Position is before start...
                                        if (bestEarlier == null || bestEarlier.DataStream.Position < chunkPos)
                                            bestEarlier = bundle;
                                    }
                                    else
                                    {
                                        // Position is after start...
                                        if (bestLater == null || bestLater.DataStream.Position > chunkPos)
                                            bestLater = bundle;
                                    }
                                }
                            }
                        }

                        if (cachedDataFile == null)
                            cachedDataFile = bestEarlier ?? bestLater;

                        if (bundles.Count > maxListLength)
                        {
                            maxListLength = bundles.Count;
                            LogDebug("New max number of cached streams per file: {0} for {1}", maxListLength, thumbPrint);
                        }

                        // Ensure we're the only thread working on this bundle
                        if (cachedDataFile != null)
                            cachedDataFile.InUse = true;
                    }
                }// unlock thumbprint

                if (cachedDataFile != null)
                {
                    compression = CompressionFormat.None;
                    cachedDataFile.LastAccessed = DateTime.UtcNow;
                }
                else
                {
                    // No reusable stream was found, so a new one is opened. It is marked in use
                    // from creation.
                    var dfile = new DataFileGen3(dataIndex, entry, ct);
                    
                    dfile.AsyncStreamsEnabled = SSGlobals.Settings.InstantDataAsyncStreamsEnabled;
                    dfile.FileCachingEnabled = SSGlobals.Settings.InstantDataFileSystemCachingEnabled;
                    var fs = dfile.GetResultingCompressedStream();

                    // Ranged reads need a seekable stream. Data that cannot seek is rejected.
                    if (!fs.CanSeek)
                    {
                        fs.Dispose();
                        throw new InvalidDataException(Properties.Resources.InstantData_does_not_support_data_backed_up_with_clients_older_than_v7_0_3_);
                    }

                    // The missing-chunk-index warning is logged at most once per agent. Files
                    // smaller than ChunkIndexThreshold are not required to carry an index.
                    if (!noChunkIndexFound)
                    {
                        var chain = dfile.Chain;
                        if (chain.Any(file => !file.ChunkIndexAtEnd && !(file.DataLength < SSGlobals.Settings.ChunkIndexThreshold)))
                        {
                            LogWarn(Properties.Resources.One_or_more_chunk_indexes_are_missing__random_file_access_may_be_slow);
                            noChunkIndexFound = true;
                        }
                    }

                    // We need to create a new cached data file, add it to the dictionary
                    cachedDataFile = new CachedDataFile()
                    {
                        DataStream = fs,
                        LastAccessed = DateTime.UtcNow,
                        InUse = true
                    };

                    lock (bundles)
                    {
                        bundles.Add(cachedDataFile);
                    }

                    LogDebug("Added data file to cache: {0}", thumbPrint);
                }         

                MemoryStream ms;
                try
                {
                    // After termination the request returns an empty stream. The finally block
                    // still releases the cached stream.
                    if (this.Terminated)
                        return Stream.Null;

                    var rawStream = cachedDataFile.DataStream;

                    // Twice the requested size leaves room for the output written by
                    // ApplyPatchesAndCopyChunks. For example, a 64 KiB range takes a 128 KiB
                    // pooled buffer.
                    byte[] arr = GCUtils.BufferManager.TakeBuffer(size * 2);
                    // The stream is created writable over the whole array and then truncated to
                    // zero, so writes fill it from the start.
                    ms = new MemoryStream(arr, 0, arr.Length, true, true);
                    ms.SetLength(0);

                    try
                    {
                        rawStream.ApplyPatchesAndCopyChunks(ms, thumbPrint.Hash, false, 
                            start, size, start); // seek end is end of request to avoid further background buffering.
                    }
                    catch (Exception ex)
                    {
                        var baseException = ex.GetBaseException();
                        // Only NotSupportedException, expected when the fixed buffer cannot grow,
                        // is retried. Any other error is rethrown.
                        if (!(baseException is NotSupportedException))
                            throw;

                        // Presumably due to failure to increase buffer size
                        LogException(LogLevel.Debug, "Buffer size too small", ex);

                        // Handle 'not enough space to store' - - Buffer issue
                        GCUtils.BufferManager.ReturnBuffer(arr);

                        // The retry uses a growable MemoryStream after the pooled buffer has been
                        // returned.
                        ms = new MemoryStream();

                        // Repeat, now with a temp buffer being retrieved by the library.
                        rawStream.ApplyPatchesAndCopyChunks(ms, thumbPrint.Hash, false,
                            start, size, start); // seek end is end of request to avoid further background buffering.
                    }

                    ms.Position = 0;
                    compression = CompressionFormat.Next;
                }
                finally
                {
                    // Unlock thread so that other threads may use this bundle now
                    cachedDataFile.InUse = false;
                }

                AdvancePositionThreadSafe(size);
                return ms;
            }
            catch (Exception ex)
            {
                LogDebug(ex, ex.Message);
                throw;
            }
        }

        public void Done(bool restoreCompleted)
        {
            // Terminate stops running requests before the outcome is recorded. Clearing aborted
            // lets Dispose reset the cancellation source.
            Terminate(true); // make sure any running operations stop
            isTaskDone = restoreCompleted;
            aborted = false;
        }

        public void Failed()
        {
            Status = TaskStatus.Failed;
        }

        /// <summary>
        /// Handle update messages for a restore task from a remote instance.
        /// Accepts updates from BE at start and end of restore, and from stores during restore.
        /// Main objective is to keep accurate time values for restores.  
        /// Also sends telemetry in the case of a successful restore.
        /// BE sends each individually as AE has no way of knowing if they're present
        /// </summary>
        /// <param name='tot'>
        /// Total data to be sent in restore.
        /// Typically zero until the start of the restore, when BE sends total to start timing.
        /// </param>
        /// <param name='pos'>
        /// Total data sent as part of the restore (could be compressed stream length)
        /// </param>
        /// <param name='filesCompleted'>
        /// Number of files sent at the end of the restore, triggering telemetry
        /// </param>
        /// <param name='filesAborted'>
        /// Number of files sent
        /// </param>
        /// <param name='runningTotal'>
        /// Number of instance stubs created (only for instant data permanent restores)`
        /// </param>
        public void Touch(long tot = -1l, long pos = -1l, long filesCompleted = -1l, long filesAborted = -1l, long runningTotal = -1)
        {
            lastTouchInterval.Restart();
            if (restoreType == RestoreType.Gen2PermanentRecovery)
            {
                TouchInstantDataPermanent(tot, pos, filesCompleted, filesAborted, runningTotal);
            }
            else if(total <= 0 && tot > 0)
            {
                RestoreStarted(tot);
            }
            else if (total > 0 && tot == pos && tot > -1)
            {
                RestoreCompleted(filesCompleted, filesAborted, dataPosition);
                // Streams are not needed once the restore has completed, so all cached streams are
                // closed.
                ClearDataFileCache();
                if(restoreType != RestoreType.Gen2FullSystemRecovery)
                {
                    message = message = restoreType.GetDescription() + " Idle";
                }
            }
            else if (tot > 0 && tot != total)
            {
                total = tot;
            }
            else if (pos > -1)
            {
                RestDataPosition(pos);
                
            }

            if (Logger.IsDebugEnabled)
            {
                lock (dataFileCache)
                {
                    // The count covers cached streams across all files, not distinct files.
                    LogDebug("InstantData Agent checked in, {0} cached", dataFileCache.Values.Where(v => v != null).Sum(i => i.Count).QuantStr(Properties.Resources.file));
                }
            }

        }

        /// <summary>
        /// Permanent recovery handles several fields of a single touch, applied in order. A stub
        /// count returns early. A completed-file count finishes the restore and clears the cache.
        /// </summary>
        private void TouchInstantDataPermanent(long tot, long pos, long filesCompleted, long filesAborted, long runningTotal)
        {
            if (runningTotal > -1l)
            {
                message = restoreType.GetDescription() + " Created " + Formatting.QuantStr(runningTotal, "stub");
                return;
            }
            if (total <= 0 && tot > 0)
            {
                RestoreStarted(tot);
            }
            if (filesCompleted > 0)
            {
                RestoreCompleted(filesCompleted, filesAborted, pos);
                ClearDataFileCache();
                return;
            }
            if (tot > 0 && tot != total)
            {
                total = tot;
            }
            if (pos > -1)
            {
                message = restoreType.GetDescription() + " Restoring files";
                dataPosition = pos;
                // The position comes straight from the caller, so any offset is cleared to avoid
                // counting it twice.
                positionOffset = 0;
            }
        }

        private void RestoreCompleted(long filesCompleted, long filesAborted, long sizeSending)
        {
            DateTime endTime = DateTime.UtcNow;
            // When the caller sent no file count (-1), the agent's own FilesSent is used instead.
            var filesSent = Formatting.QuantStr(filesCompleted > -1 ? filesCompleted : FilesSent, Properties.Resources.file);
            LogInfo("{0}, {1} sent in {2}", filesSent, sizeSending.ToSizeString(), Base.GetProgressTimeAndSpeed(ProgressStartTime, endTime, sizeSending, false));
            if (filesAborted > 0)
            {
                LogInfo(Properties.Resources.x_aborted.FormatWith(Formatting.QuantStr(filesAborted, Properties.Resources.file)));
            }

            TimeSpan duration = endTime - ProgressStartTime;
            // Floor of one second, as in Execute, so a restore that finishes almost instantly does
            // not report an inflated rate.
            double timeTaken = Math.Max(duration.TotalSeconds, 1);
            ISSEventManager manager = ssFactory.CreateEventManager();
            manager.QueueEvent(new RestoreEventArgs
            {
                AccountGuid = accountGuid,
                AccountId = accountSettings?.AccountId,
                GroupId = accountSettings?.GroupId,
                BytesSentPerSec = BytesPerSec == 0 ? (long)(sizeSending / timeTaken) : BytesPerSec,
                ClientAddress = Garmevan.StoragePlatform.Common.Globals.CallContext.RemoteAddress,
                FilesSending = filesCompleted > -1 ? filesCompleted : FilesSent,
                RestoreType = (int)restoreType,
                RestoreCompleted = true,
                SizeSending = sizeSending,
                Duration = duration,
                RestoreTypeDetail = restoreTypeDetail
            });
            StopProgress();
        }

        private void ClearDataFileCache()
        {
            lock (dataFileCache)
            {
                // Enumerating a dictionary is thread safe
                foreach (var bundles in dataFileCache.Values)
                {
                    // Enumerating a list is not, so we lock on it
                    lock (bundles)
                    {
                        // Streams are disposed even if marked in use, because the restore has
                        // completed.
                        foreach (var bundle in bundles)
                        {
                            if (bundle.DataStream != null)
                            {
                                bundle.DataStream.Dispose();
                                bundle.DataStream = null;
                            }
                        }
                        bundles.Clear();
                    }
                }

                dataFileCache.Clear();
            }
        }

        private void RestoreStarted(long tot)
        {
            message = restoreType.GetDescription();
            StartProgress(tot, false);
            FilesSent = 0;
        }

        /// <summary>
        /// Use this for logging requests so that only one update per delay period is captured even
        /// if there are multiple concurrent requests
        /// </summary>
        public void TouchAsNeeded()
        {
           // Elapsed time is measured since the last touch of any kind, so a direct Touch also
           // postpones the next throttled one.
           if(lastTouchInterval.Elapsed < touchDelay)
            {
                logger.Trace("Task was recently touched, skipping touch");
            }
            else
            {
                Touch();
            }
        }


        /// <summary>
        /// Deletes the specified item from the cache.
        /// If there are no entries left then the whole dictionary entry is removed too.
        /// </summary>
        /// <param name="thumbprint">The file in question.</param>
        public void DeleteFromCache(Thumbprint thumbprint)
        {
            List<CachedDataFile> cachedFiles;
            bool emptied = false;

            // This lookup holds the dictionary lock.
            bool found;
            lock (this.dataFileCache)
            {
                found = this.dataFileCache.TryGetValue(thumbprint, out cachedFiles);
            }
            if (!found)
            {
                LogDebug("File {0} was not found in cache", thumbprint);
                return;
            }

            LogDebug("Removing {0} references from the cache for file {1}", cachedFiles.Count, thumbprint);

            lock (cachedFiles)
            {
                // Streams that are in use are kept, so the key survives until they are released
                // and removed later.
                cachedFiles.RemoveAll(cachedDataFile =>
                {
                    if (cachedDataFile.InUse == true)
                    {
                        return false;
                    }
                    if (cachedDataFile.DataStream != null)
                    {
                        cachedDataFile.DataStream.Dispose();
                        cachedDataFile.DataStream = null;
                    }
                    return true;
                });   
                if (cachedFiles.Count == 0)
                {
                    emptied = true;
                }
            }

            if (emptied)
            {
                lock (this.dataFileCache)
                {
                    dataFileCache.Remove(thumbprint);
                }
            }
        }

        /// <summary>
        /// Sub-tasks only contribute to the progress totals aggregated in Execute. indexGuid is not
        /// used here.
        /// </summary>
        public void AddSubTask(string indexGuid, Restore task)
        {
            if(subTasks == null)
            {
                subTasks = new ConcurrentBag<Restore>();
            }
            subTasks.Add(task);
        }

        /// <summary>
        /// Notify EH that the last restore action was successful.
        /// </summary>
        public void Succeeded()
        {
            Status = TaskStatus.Complete;
        }
    }
}
