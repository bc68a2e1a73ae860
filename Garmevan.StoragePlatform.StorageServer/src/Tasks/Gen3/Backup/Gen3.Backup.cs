/*
 * Receives one client's backup payload for a single index of an account and stores each file it
 * carries in the account's data directory and data index. Execute logs in, loads the layout and
 * the optional client index, and checks any resume request. It then picks a payload protocol from
 * the request headers, wraps the connection in a throttled, byte-counting stream and loops over
 * payload entries, sending each data entry to small-file, large-file or skip handling.
 * MarkPayloadPosition reports progress and payload positions back through a responder and also
 * enforces cancellation and the account hard limit. On an unclean end, the payload offset, item
 * and in-item position go to a resume file so a later request can continue mid-stream; when a
 * global directory exists, non-patch large files are queued for export.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Payload;
using Garmevan.StoragePlatform.StorageServer.Enums;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using GCUtils = Renvinex.Utilities.GCUtils;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using static Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Gen3.Backup
{
    public class Backup : BaseGen3
    {
        /// <summary>
        /// Chunk signatures compared against ChunkInfo.Signature in ProcessProgressChunk. Progress
        /// chunks carry position data, heartbeat chunks are only logged, and any of the four patch
        /// signatures marks the current file as needing data from its pre-patch base.
        /// </summary>
        private const int ProgressChunkSignature = 1095782983;
        private const int HeartbeatChunkSignature = 1095652684;
        private const int PatchChunkSignature1 = 1095651377;
        private const int EncryptedPatchChunkSignature1 = 1095061553;
        private const int PatchChunkSignature2 = 1095651378;
        private const int EncryptedPatchChunkSignature2 = 1095061554;

        private readonly string backupIndexId;
        /// <summary>
        /// A quarter of the client's PoolSize request header, so the 16 MiB default gives 4194304
        /// bytes. MarkPayloadPosition sends a position once this many payload bytes have arrived
        /// since the last one, or after 500 ms.
        /// </summary>
        private readonly int clientPoolMarkSize;
        private readonly SPHttpResponse clientResponse;
        /// <summary>
        /// Per-backup working folder under the account's Temp/Backups, named from the backup date;
        /// holds the layout, client index, resume file, and the .partial and .chunks files of large
        /// files.
        /// </summary>
        private readonly string recvDir;
        private readonly SPHttpSession session;
        private readonly string taskDescription;
        private IBackupPayloadResponder clientResponder;
        private DateTime backupDate;
        private long currentItemPosition;
        private string globalDir;
        /// <summary>
        /// Counts the bytes read from the client in this request; every payload offset is this
        /// count plus payloadPositionStartOffset.
        /// </summary>
        private ByteCounterStream ioStream;
        /// <summary>
        /// Payload offset last sent to the client; the distance from it decides when
        /// MarkPayloadPosition sends again.
        /// </summary>
        private long lastPayloadMark;
        /// <summary>
        /// Absolute offset in the whole payload, including bytes received by earlier requests that
        /// this one resumes.
        /// </summary>
        private long payloadPosition;
        private Stopwatch sessionStopwatch;
        /// <summary>
        /// SessionContextTtl times 60000, compared against a millisecond stopwatch, so the setting
        /// is read as minutes; the session is touched once this much time has passed.
        /// </summary>
        private readonly int sessionTouchInterval = SSGlobals.Settings.SessionContextTtl * 60000;
        /// <summary>
        /// Taken from the shared buffer manager in Execute at twice the small-file threshold,
        /// reused as the backing array of every small file, and returned at the end of Execute.
        /// </summary>
        private byte[] smallFileBuffer;
        private int smallFileCount;
        /// <summary>
        /// Sizes counted for logging and, together with currentItemPosition, for the hard-limit
        /// check in MarkPayloadPosition.
        /// </summary>
        private long smallFileSize;
        private int largeFileCount;
        private long largeFileSize;
        private int patchFileCount;
        private long patchFileSize;
        /// <summary>
        /// Base and resulting sizes of patched files, summed from thumbprint sizes; only logged.
        /// </summary>
        private long patchFileSizeBase;
        private long patchFileSizeResulting;
        private int unpatchedFileCount;
        private long unpatchedFileSizeCompressed;


        /// <summary>
        /// Cleared before each file's chunks are copied and set by ProcessProgressChunk when a
        /// patch chunk appears. If it is still false after a patch file, the file needs nothing
        /// from its base and is stored as a base file.
        /// </summary>
        private bool someChunksNeedPrePatchData;
        private string resumeFilePath;
        /// <summary>
        /// PayloadPosition query value; zero or less means a fresh payload, and it is also the
        /// offset that a stored resume file must match.
        /// </summary>
        private long payloadPositionStartOffset;

        /// <summary>
        /// Set only by Terminate(true). It turns position messages into a cancel message and
        /// suppresses progress messages.
        /// </summary>
        private bool cancellationRequested;
        /// <summary>
        /// Shared by cancellation and over-limit messages so the client receives at most one of the
        /// two, once.
        /// </summary>
        private bool cancellationSentToClient;
        /// <summary>
        /// Loaded from account settings in Execute and set to long.MaxValue after the first breach,
        /// so an over-limit state is handled only once per backup.
        /// </summary>
        private long hardLimit;
        private Stopwatch progressTimer;


        /// <summary>
        /// Name hashes of newly stored non-patch large files, written out by
        /// QueueFilesForExportToGlobal.
        /// </summary>
        private readonly List<byte[]> filesToExport = new List<byte[]>();
        private readonly Stopwatch payloadMarkStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Chunk index of the current small file; emptied before each small file and rewound before
        /// it is appended.
        /// </summary>
        private readonly MemoryStream smallFileChunkIndex =
            new MemoryStream(65536);
        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// True when the client sends IncludesThumbprints=false; thumbprints are then taken from
        /// the client index file instead of from the payload.
        /// </summary>
        private readonly bool thumbprintsFromIndex;
        private string indexFilePath;
        /// <summary>
        /// Walked forward only by ReadThumbprintEntry, so the client index must list logical files
        /// in the same item order as the payload.
        /// </summary>
        private IEnumerator<IndexMetaEntry> entriesEnumerator;
        /// <summary>
        /// -1 until the first data entry; data entries must then arrive with strictly increasing
        /// item IDs.
        /// </summary>
        private int currentItemId = -1;
        private ISPSessionManager sessionManager;
        private readonly string indexPrefix;

        public Backup(Guid accountGuid, DateTime backupDate, string indexId, Dictionary<string, string> queryParams,
            SPHttpResponse clientResponse)
        {
            LogContext["color"] = Globals.BaseSettings.BackupColor;
            activityType = ActivityType.Backup;

            // With this setting, a rollup on the same account is added to the tasks that may not
            // run while this backup runs.
            if (SSGlobals.Settings.ProhibitConcurrentBackupsAndRollups)
            {
                ProhibitedConcurrentTasks.Add(ActivityType.Rollup);
            }

            this.accountGuid = accountGuid.ToString();
            this.clientResponse = clientResponse;
            this.backupDate = backupDate;

            // Query parameters only shape the progress prefix, thumbprint source and small-file
            // threshold; each falls back to a default when absent, so a request without them is
            // read as payload 1 of 1 with thumbprints included.
            int payloadIndex = queryParams.GetValueOrDefault("PayloadIndex", 1);
            int payloadCount = queryParams.GetValueOrDefault("PayloadCount", 1);
            // The client flag says whether thumbprints are inside the payload, so it is inverted
            // here to mean they must come from the index.
            thumbprintsFromIndex = !queryParams.GetValueOrDefault("IncludesThumbprints", true);
            indexPrefix = $"Index ({payloadIndex}/{payloadCount}):";
            smallFileThreshold = queryParams.GetValueOrDefault("SmallFileThreshold", SmallFileThreshold);
            backupIndexId = indexId;

            secondaryTaskKey = indexId;
            // Division by four: a client pool of 8 MiB gives position marks every 2 MiB.
            clientPoolMarkSize = clientResponse.Request.RequestHeaders.GetValueOrDefault(
                "PoolSize", 16 * 1024 * 1024) / 4;

            // Called before the account paths below are built from AccountDir.
            Initialise(this.accountGuid);

            recvDir = Formatting.CombinePaths(AccountDir, "Temp", "Backups", Conversion.ToFileName(backupDate));
            BackupDir = Formatting.CombinePath(AccountDir, "Backups");

            taskDescription = "Backup for index " + backupIndexId;

            // Execute sends its own final result to the client, through SendImported, SendCancel
            // or SendError.
            SkipDoneMessage = true;

            session = Globals.CallContext.Session;
            // The base task's token; MarkPayloadPosition throws OperationCanceledException from
            // it, and Execute catches that.
            cancellationToken = CancellationTokenSource.Token;
            sessionManager = ssFactory.CreateSessionManager();
        }

        public DateTime BackupDate
        {
            get => backupDate;
        }

        public string BackupIndex
        {
            get => backupIndexId;
        }

        public long TotalUncompressedSize
        {
            get => total;
            set => total = value;
        }

        public long PayloadPosition
        {
            get => payloadPosition;
        }

        public int CurrentItemId
        {
            get => currentItemId;
        }

        public long CurrentItemPosition
        {
            get => currentItemPosition;
        }

        public override string GetTaskDescription()
        {
            return taskDescription;
        }

        /// <summary>
        /// The base terminates the task; only a termination that removes the task from the queue is
        /// passed to the client as a cancellation.
        /// </summary>
        public override void Terminate(bool removeFromQueue)
        {
            base.Terminate(removeFromQueue);
            cancellationRequested = removeFromQueue;
        }

        public override void Dispose()
        {
            try
            {
                // The field is cleared before disposing so that a second Dispose call finds
                // nothing to dispose.
                ByteCounterStream stream = ioStream;
                if (stream != null)
                {
                    ioStream = null;
                    stream.Dispose();
                }

                // A terminated backup may leave pending index changes in the session's data index,
                // so they are saved if it is dirty.
                if (Terminated)
                {
                    (session?.Context as DataIndex)?.SaveToFileIfDirty();
                }
            }
            finally
            {
                base.Dispose();
            }
        }

        /// <summary>
        /// Appends the session's current speed limit to the base text, but only when there is a
        /// speed to show and the limit is positive.
        /// </summary>
        public override string GetTransferSpeed()
        {
            string speed = base.GetTransferSpeed();
            if (speed.IsNullOrEmpty())
            {
                return speed;
            }

            int limit = session.GetActiveSpeedLimit();
            return limit > 0
                ? $"{speed} (throttled to {((long)limit).ToSizeStringTrimmed()}/sec)"
                : speed;
        }

        /// <summary>
        /// OnProgress callback of the throttle stream: the bytes read so far become the item
        /// position that the base rate calculation uses.
        /// </summary>
        private void UpdateNetworkProgress(ByteCounterStream sender)
        {
            itemPosition = sender.BytesRead;
            UpdateProgressMessage();
        }

        /// <summary>
        /// Rebuilds the status text at most once a second. progressTimer is null until Execute
        /// starts it, so calls made before that do nothing.
        /// </summary>
        private void UpdateProgressMessage()
        {
            if (progressTimer == null || progressTimer.ElapsedMilliseconds < 1000)
            {
                return;
            }

            progressTimer.Restart();

            var speedBps = string.Empty;
            if (itemPosition > 0)
            {
                // While no bytes have arrived, or the computed rate is zero, the speed text stays
                // empty, and the message says the client is still scanning rather than sending.
                long bps = (long)GetItemsRate(itemPosition, DateTime.UtcNow);
                if (bps > 0)
                {
                    speedBps = $" at {bps.ToSizeString()}/sec";
                }
            }

            int count = largeFileCount + smallFileCount;

            message = speedBps.IsNullOrEmpty()
                ? $"{indexPrefix} Received {count.QuantStr("file")}; client scanning..."
                : $"{indexPrefix} Receiving file {count:N0}{speedBps}; client processing";
        }

        public override void Execute()
        {
            int loginTimeout = SSGlobals.Settings.BackupLoginTimeout;
            // Waits for a locked account, up to the configured timeout, before anything is read
            // from the client.
            LogIn(loginTimeout);

            message = indexPrefix + " Receiving files";

            LogDebug(@"{0} Mount point backup initiated (index {1})", indexPrefix, backupIndexId);
            globalDir = GlobalDataDir;

            // Twice the threshold, so a small file whose decompressed data exceeds its threshold
            // still fits in the fixed buffer.
            smallFileBuffer = GCUtils.BufferManager.TakeBuffer((int)(SmallFileThreshold * 2));

            string layoutPath = Formatting.CombinePath(recvDir, backupDate.ToFileName() + ".layout");
            LogDebug(@"Loading layout file {0}", layoutPath);

            // The layout is opened with two candidate keys: the SHA-256 hash of the request
            // password's UTF-8 bytes, and the account data key.
            var layout = new BackupLayout(
                layoutPath,
                new[] { clientResponse.Request.Password.ToUtf8().ToSHA256Hash(), dataKey });

            sessionStopwatch = Stopwatch.StartNew();

            indexFilePath = Formatting.CombinePath(recvDir, backupIndexId + ".index");
            // Without payload thumbprints, a client index is required: the completed .index file
            // is preferred, then the pending .index.ToAdd file, and if neither exists the backup
            // stops before reading any data.
            if (thumbprintsFromIndex)
            {
                if (FileSystem.FileExists(indexFilePath))
                {
                    LogInfo("Using the existing client index file for the backup import");
                    entriesEnumerator = Index.GetEntriesFromClientIndex(indexFilePath, layout)
                        .GetEnumerator();
                }
                else
                {
                    indexFilePath += ".ToAdd";
                    if (!FileSystem.FileExists(indexFilePath))
                    {
                        throw new ApplicationException(
                            "The client index file is required because the payload does not contain thumbprints, but could not be found");
                    }
                    LogInfo("Using the pending client index file for the backup import");
                    entriesEnumerator = Index.GetEntriesFromClientIndex(indexFilePath, layout)
                        .GetEnumerator();
                }
            }

            // Must run before the PayloadReader is built, because it sets
            // payloadPositionStartOffset, which is read both there and in every position
            // calculation.
            LoadResumeInfo(out int resumeItemId, out long resumePosUncompressed, out long savedTotal);

            hardLimit = accountSettings.HardLimit;

            using (DataIndex dataIndex = GetDataIndex("Backup: Execute"))
            {
                Stream stream = clientResponse.DirectStream;
                // Sent before the response headers so that a client waiting on Expect:
                // 100-continue starts sending the payload.
                clientResponse.Write100ContinueIfExpected();

                Func<Stream, IBackupPayloadResponder> responderFactory;

                // A Connection: Upgrade request is answered with 101 Switching Protocols, and the
                // rest of the exchange goes through a framing stream with the newer responder. Any
                // other request gets ordinary response headers and the older responder.
                if (clientResponse.Request.RequestHeaders.TryGetValue("Connection", out string connection) &&
                   connection.SameText("Upgrade"))
                {
                    LogDebug("Upgrading connection to use payload protocol version 1");
                    clientResponse.StatusCode = SPHttpCode.SwitchingProtocols;
                    clientResponse.Upgrade = true;
                    clientResponse.ResponseHeaders["Upgrade"] = "com.renvinex.tunnel.payload/1";
                    clientResponse.WriteHeaders(stream);
                    stream = new BinaryFramingStream(stream, leaveOpen: true);
                    responderFactory = responderStream => new NewBackupPayloadResponder(responderStream, TaskLogger);
                }
                else
                {
                    clientResponse.ContentLength = -1;   // Required for proxies that convert to chunked encoding
                    stream = clientResponse.WriteHeadersAndReturnContentStream();
                    responderFactory = responderStream => new OldBackupPayloadResponder(responderStream, TaskLogger);
                }

                progressTimer = Stopwatch.StartNew();

                // Only reads are throttled, and the limit is asked of the session on each read, so
                // a change to the session limit applies during the transfer.
                ioStream = new ThrottleStream(throttleStream => session.GetActiveSpeedLimit(), stream, leaveOpen: false)
                {
                    ThrottleOnRead = true,
                    ThrottleOnWrite = false,
                    OnProgress = UpdateNetworkProgress
                };

                // The responder writes to the same throttled stream, so messages to the client go
                // out on the connection the payload comes in on.
                clientResponder = responderFactory(ioStream);

                // savedTotal is -1 unless a version-2 resume file supplied the total of the
                // interrupted run.
                StartProgress(savedTotal, false);
                try
                {
                    LogDebug(@"Reading backup payload for mount point {0}", backupIndexId);

                    // The last argument is true only when this request starts at payload offset
                    // zero.
                    using (var payloadReader = new PayloadReader(ioStream, true, layout.KeyTable.Key,
                            payloadPositionStartOffset == 0))
                    {
                        // A positive in-item position means the stream resumes inside a large
                        // file's chunk data, with no entry header first, so ReceiveLargeFile reads
                        // straight from ioStream and continues the existing .partial file.
                        if (resumePosUncompressed > 0)
                        {
                            payloadPosition = payloadPositionStartOffset + ioStream.BytesRead;
                            currentItemId = resumeItemId;
                            currentItemPosition = resumePosUncompressed;
                            // The rate offset excludes bytes counted before this point from the
                            // transfer speed.
                            totalRateOffset = payloadPosition;
                            ReceiveLargeFile(
                                payloadReader,
                                ioStream,
                                prePatchThumbprint: Thumbprint.Empty,
                                dataIndex: dataIndex,
                                resume: true);
                        }

                        payloadPosition = payloadPositionStartOffset + ioStream.BytesRead;
                        totalRateOffset = payloadPosition;

                        PayloadEntry payloadEntry;
                        while ((payloadEntry = payloadReader.ReadNextEntry()) != null)
                        {
                            // Long receives keep the session alive at least once per touch
                            // interval, even between MarkPayloadPosition calls.
                            if (sessionStopwatch.ElapsedMilliseconds > sessionTouchInterval)
                            {
                                sessionManager.TouchSession(session);
                                sessionStopwatch.Restart();
                            }

                            // A sequence break carries no data, but it is a point where the client
                            // can resume, so the position is reported.
                            if (payloadEntry.Type == PayloadEntryType.SequenceBreak)
                            {
                                MarkPayloadPosition();
                            }
                            else
                            {
                                if (payloadEntry is ProgressPayloadEntry progressEntry)
                                {
                                    ProcessProgressEntry(progressEntry);
                                }
                                else
                                {
                                    var dataEntry = payloadEntry as DataPayloadEntry;
                                    if (dataEntry == null)
                                    {
                                        throw new InvalidDataException(@"Expected full or patch entry, not " +
                                                                       payloadEntry.Type);
                                    }

                                    // For example, after item 7 an entry with ID 7 or lower is
                                    // rejected, so a replayed or reordered payload cannot
                                    // overwrite received items.
                                    if (dataEntry.ItemId <= currentItemId)
                                    {
                                        throw new InvalidDataException(
                                            $@"Expected an Item ID of at least {currentItemId + 1}, but encountered {dataEntry.ItemId}");
                                    }

                                    bool skip = false;
                                    Thumbprint prePatchThumbprint;
                                    // A patch is only usable if its base is already in the data
                                    // index; otherwise its data is drained and dropped.
                                    if (payloadEntry.Type == PayloadEntryType.Patch)
                                    {
                                        prePatchThumbprint = dataEntry.PrePatchThumbprint;
                                        if (dataIndex?.GetEntry(prePatchThumbprint) == null)
                                        {
                                            LogWarn(
                                                @"Skipping patch file with missing base file {0}",
                                                prePatchThumbprint);
                                            skip = true;
                                        }
                                    }
                                    else
                                    {
                                        prePatchThumbprint = Thumbprint.Empty;
                                    }

                                    // Set before receiving so that the .partial file name, the
                                    // resume file and the thumbprint lookup all refer to this
                                    // item.
                                    currentItemId = dataEntry.ItemId;
                                    currentItemPosition = 0;
                                    if (skip)
                                    {
                                        SkipFile(payloadReader, dataEntry);
                                    }
                                    else if (dataEntry.IsSmallFile)
                                    {
                                        ReceiveSmallFile(payloadReader, dataEntry, prePatchThumbprint, dataIndex);
                                    }
                                    else
                                    {
                                        ReceiveLargeFile(
                                            payloadReader,
                                            dataEntry.Stream,
                                            prePatchThumbprint,
                                            dataIndex,
                                            resume: false);
                                    }

                                    // After each file the client learns how far the server has
                                    // consumed, which bounds how much it must resend on resume.
                                    MarkPayloadPosition();
                                }
                            }
                        }

                        StopProgress();

                        // A Terminate(true) that arrived after the last entry still ends with a
                        // cancel message instead of the imported confirmation.
                        if (cancellationRequested)
                        {
                            SendCancellationToClient();
                        }
                        else
                        {
                            clientResponder.SendImported();
                        }
                    }
                }
                catch (IOException exception)
                {
                    // Connection and parse errors are only logged at debug level here; storing
                    // them as AmbientException makes the finally block write resume data and
                    // SendAmbientExceptionToClient report them.
                    LogException(LogLevel.Debug, @"IO error while reading received files: " + exception.Message,
                        exception);
                    AmbientException = exception;
                }
                catch (HttpParseException exception)
                {
                    LogException(LogLevel.Debug, @"HTTP error while reading received files: " + exception.Message,
                        exception);
                    AmbientException = exception;
                }
                catch (OperationCanceledException exception)
                {
                    LogException(LogLevel.Debug, exception.Message, exception);
                    if (cancellationRequested)
                    {
                        LogWarn("The backup was canceled");
                        SendCancellationToClient();
                    }
                    else
                    {
                        AmbientException = exception;
                    }
                }
                catch (Exception ex)
                {
                    AmbientException = ex;
                }
                finally
                {
                    // After any failure the resume file is written, the connection is marked not
                    // to be kept alive, and the client is sent the last consumed offset, which it
                    // can pass back as PayloadPosition.
                    bool unclean = AmbientException != null;
                    if (unclean)
                    {
                        StoreResumeInfo();
                        clientResponse.KeepAlive = false;
                        SendPayloadPositionToClient();
                    }

                    var durationMessage = string.Empty;
                    // The duration is only added to the summary when the task ran for more than
                    // one second.
                    if (TaskStartTime != null)
                    {
                        var timeTaken = DateTime.UtcNow - (DateTime)TaskStartTime;
                        if (timeTaken.TotalSeconds > 1)
                        {
                            durationMessage = Resources._in_ + Dates.TimePeriod(timeTaken);
                        }
                    }

                    int fileCount = largeFileCount + smallFileCount;

                    if (fileCount > 0)
                    {
                        LogDebug(@"{7} Received {0} ({1}) and {2} ({3}) = {4} ({5}, comp) {6}",
                            largeFileCount.QuantStr(Resources.large_file),
                            largeFileSize.ToSizeStringTrimmed(),
                            smallFileCount.QuantStr(Resources.small_file),
                            smallFileSize.ToSizeStringTrimmed(),
                            fileCount.QuantStr(Resources.file),
                            (largeFileSize + smallFileSize).ToSizeStringTrimmed(),
                            durationMessage,
                            indexPrefix);
                    }

                    if (patchFileCount > 0)
                    {
                        LogDebug(@"{0} Patched: {1}, {2} + {3} (comp) --> {4}",
                            indexPrefix,
                            patchFileCount.QuantStr(Resources.file),
                            patchFileSizeBase.ToSizeStringTrimmed(),
                            patchFileSize.ToSizeStringTrimmed(),
                            patchFileSizeResulting.ToSizeStringTrimmed());
                    }

                    if (unpatchedFileCount > 0)
                    {
                        LogDebug(@"{0} Patches converted to base files: {1}, {2} (comp)",
                            indexPrefix,
                            unpatchedFileCount.QuantStr(Resources.file),
                            unpatchedFileSizeCompressed.ToSizeStringTrimmed());
                    }

                    // Runs on success and on failure, so large files already stored are still
                    // queued for export.
                    QueueFilesForExportToGlobal();

                    if (thumbprintsFromIndex)
                    {
                        entriesEnumerator?.Dispose();
                    }
                }

                // Runs after the finally block, so the resume file and final position are handled
                // before the error is reported.
                SendAmbientExceptionToClient();
            }

            // Returns the buffer only when Execute reaches its end.
            GCUtils.BufferManager.ReturnBuffer(ref smallFileBuffer);
        }

        /// <summary>
        /// Handles a client progress entry. The first time the client's total changes from zero or
        /// unknown to a positive value, a description of the work is logged; every change updates
        /// the task total.
        /// </summary>
        private void ProcessProgressEntry(ProgressPayloadEntry progress)
        {
            if (Logger.IsTraceEnabled)
            {
                LogTrace(
                    @"Client progress: {0} bytes ({1}), {2} files of {3} bytes ({4}), {5} files",
                    progress.CurrentPosition,
                    progress.CurrentPosition.ToSizeString(),
                    progress.CurrentFileCount,
                    progress.TotalSize,
                    progress.TotalSize.ToSizeString(),
                    progress.TotalFileCount);
            }

            if (total != progress.TotalSize)
            {
                LogDebug(@"Client totals: {0} bytes ({1}), {2} files",
                    progress.TotalSize,
                    progress.TotalSize.ToSizeString(),
                    progress.TotalFileCount);

                if (total <= 0 && 0 < progress.TotalSize)
                {
                    if (progress.TotalFileCount > 0)
                    {
                        LogDebug(@"{0} Receiving {1}; client compressing and patching {2}",
                            indexPrefix,
                            progress.TotalFileCount.QuantStr(Resources.file),
                            progress.TotalSize.ToSizeStringTrimmed());
                    }
                    else
                    {
                        LogDebug(@"{0} Receiving files; client compressing and patching {1}",
                            indexPrefix,
                            progress.TotalSize.ToSizeStringTrimmed());
                    }
                }

                total = progress.TotalSize;
            }

            // The client's uncompressed position becomes the task's data position and is echoed
            // back to the client as progress.
            dataPosition = progress.CurrentPosition;
            SendProgressToClient(progress.CurrentPosition, progress.CurrentFileCount);

            MarkPayloadPosition();
        }

        private void SendAmbientExceptionToClient()
        {
            if (AmbientException == null)
                return;

            clientResponder.SendError(AmbientException);
        }

        /// <summary>
        /// Drains one file's chunks to Stream.Null while still handling progress chunks, then
        /// consumes the thumbprint so later entries stay aligned. For a large file the client is
        /// first told to stop sending that item.
        /// </summary>
        private void SkipFile(PayloadReader payloadReader, DataPayloadEntry entry, bool partialFile = false)
        {
            if (!entry.IsSmallFile)
            {
                clientResponder.SendStop(entry.ItemId);
            }

            try
            {
                // A partial skip follows a damaged resume: copying starts at currentItemPosition,
                // and no entry key is passed for verification.
                if (partialFile)
                {
                    ChunkedDecompressionStreamGen3.CopyChunks(
                        entry.Stream,
                        Stream.Null,
                        null,
                        onChunkCopied: chunk =>
                        {
                            ProcessProgressChunk(chunk);
                            MarkPayloadPosition();
                        },
                        currentItemPosition, 0);
                }
                else
                {
                    ChunkedDecompressionStreamGen3.VerifyAndCopyStream(
                        entry.Key,
                        entry.Stream,
                        Stream.Null,
                        null,
                        onChunkCopied: chunk =>
                        {
                            ProcessProgressChunk(chunk);
                            MarkPayloadPosition();
                        });
                }

                var thumbnailEntry = ReadThumbprintEntry(payloadReader);
                LogDebug("Skipped {0} with ItemID {1}", thumbnailEntry, currentItemId);
            }
            catch (ErrorChunkException exception)
            {
                if (!partialFile)
                {
                    LogException(LogLevel.Debug, $"Skipped file with ItemID {currentItemId} and missing pre-patch {entry.PrePatchThumbprint}", exception);
                }
                else
                {
                    LogException(LogLevel.Debug, $"Skipped file with ItemID {entry.ItemId}", exception);
                }
            }

            MarkPayloadPosition();
        }

        /// <summary>
        /// Routes a chunk by signature. Progress and heartbeat chunks do not add to dataPosition;
        /// every other chunk adds its uncompressed size.
        /// </summary>
        private void ProcessProgressChunk(ChunkInfo chunk)
        {
            switch (chunk.Signature)
            {
                case ProgressChunkSignature:
                    // The info buffer must hold at least 16 bytes: the uncompressed position is a
                    // 64-bit value at offset 4, and the completed-file count a 32-bit value at
                    // offset 12, ending exactly at byte 16.
                    if (chunk.InfoBuffer != null && chunk.InfoBuffer.Length >= 16)
                    {
                        long positionUncompressed = ByteOrderConverter.ToInt64(chunk.InfoBuffer, 4);
                        int completedCount = ByteOrderConverter.ToInt32(chunk.InfoBuffer, 12);
                        dataPosition = positionUncompressed;
                        SendProgressToClient(positionUncompressed, completedCount);
                    }
                    break;

                case HeartbeatChunkSignature:
                    LogTrace("Received heart-beat chunk at payload offset {0}",
                        payloadPositionStartOffset + ioStream.BytesRead);
                    break;

                default:
                    dataPosition += chunk.UncompressedSize;
                    switch (chunk.Signature)
                    {
                        case PatchChunkSignature1:
                        case EncryptedPatchChunkSignature1:
                        case PatchChunkSignature2:
                        case EncryptedPatchChunkSignature2:
                            someChunksNeedPrePatchData = true;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Validates a resume request against the stored resume file. With PayloadPosition 0 or
        /// absent, the old resume file is deleted and the payload starts fresh. With a negative
        /// ItemId, only ItemPosition 0 is accepted, and the file is not read.
        /// </summary>
        private void LoadResumeInfo(out int resumeItemId, out long resumePosUncompressed, out long savedTotal)
        {
            savedTotal = -1;
            resumeFilePath = Formatting.CombinePath(recvDir, backupIndexId + ".resume");

            Dictionary<string, string> dict = clientResponse.Request.QueryParams;

            payloadPositionStartOffset = dict.GetValueOrDefault("PayloadPosition", 0L);

            LogDebug("Query string: {0}", clientResponse.Request.QueryStringEncoded);
            if (payloadPositionStartOffset <= 0)
            {
                LogDebug("Not resuming backup");
                Storage.DeleteFile(resumeFilePath);
                resumeItemId = -1;
                resumePosUncompressed = 0;
                return;
            }

            resumeItemId = dict.GetValueOrDefault("ItemId", -1);
            resumePosUncompressed = dict.GetValueOrDefault("ItemPosition", 0L);

            if (resumeItemId < 0)
            {
                if (resumePosUncompressed != 0)
                {
                    // A position inside an item cannot be given without the item it belongs to.
                    throw new HttpException(HttpCode.BadRequest, "Invalid resume item ID: " + resumeItemId);
                }
                return;
            }

            if (!FileSystem.Exists(resumeFilePath))
            {
                throw new HttpException(HttpCode.ClientError_PreconditionFailed,
                    "No resume information was found on the server");
            }
            if (resumePosUncompressed < 0)
            {
                throw new HttpException(HttpCode.BadRequest, "Invalid resume item position: " + resumePosUncompressed);
            }

            // Resume file layout, as written by StoreResumeInfo: version byte 1 or 2, 64-bit
            // payload offset, 32-bit item ID, 64-bit in-item position, and for version 2 a 64-bit
            // total. Each stored value must match the request, or the request fails with 412.
            using (FileStream resumeStream = Storage.ReadFile(resumeFilePath, FileShare.ReadWrite))
            {
                int resumeFileVersion = resumeStream.ReadByte();
                if (resumeFileVersion != 1 && resumeFileVersion != 2)
                {
                    throw new HttpException(HttpCode.ClientError_PreconditionFailed, "Invalid resume file version");
                }

                var storedStartPosition = resumeStream.ReadInt64();
                if (storedStartPosition != payloadPositionStartOffset)
                {
                    throw new HttpException(HttpCode.ClientError_PreconditionFailed,
                        $"Invalid resume payload position found: {storedStartPosition} instead of {payloadPositionStartOffset}");
                }

                int storedItemId = resumeStream.ReadInt32();
                if (storedItemId != resumeItemId)
                {
                    throw new HttpException(HttpCode.ClientError_PreconditionFailed,
                        $"Invalid resume item ID found: {storedItemId} instead of {resumeItemId}");
                }

                long storedItemPos = resumeStream.ReadInt64();
                if (storedItemPos != resumePosUncompressed)
                {
                    throw new HttpException(HttpCode.ClientError_PreconditionFailed,
                        $"Invalid resume position found: {storedItemPos} instead of {resumePosUncompressed}");
                }
                if (resumeFileVersion > 1)
                {
                    savedTotal = resumeStream.ReadInt64();
                }
            }

            // A zero in-item position means the interruption happened between entries, so no
            // partial file is needed.
            if (resumePosUncompressed == 0)
            {
                LogDebug("Resuming small file {0} at payload position {1}", resumeItemId, payloadPositionStartOffset);
                return;
            }

            LogDebug("Resuming large file with ItemID {0} from offset {1} at payload position {2}",
                resumeItemId,
                resumePosUncompressed,
                payloadPositionStartOffset);

            // A position inside a large item can only continue if that item's .partial file is
            // still in the working folder.
            var resumePartialFilePath = Formatting.CombinePath(recvDir, backupIndexId + "." + resumeItemId.ToInvariantString() + ".partial");
            if (!FileSystem.Exists(resumePartialFilePath))
            {
                throw new HttpException(HttpCode.ClientError_PreconditionFailed,
                    "There is no partial file to resume");
            }
        }

        /// <summary>
        /// Writes the collected name hashes to a timestamped file in the working folder, with the
        /// task link extension: a 32-bit count, then for each hash a one-byte length and the hash
        /// bytes, so each hash must be at most 255 bytes.
        /// </summary>
        private void QueueFilesForExportToGlobal()
        {
            if (filesToExport.Count == 0)
            {
                return;
            }

            SetMessageAndLog(Resources.Queuing_x_for_export_to_Global_Storage,
                new[]
                    {
                        filesToExport.Count.QuantStr(Resources.file),
                    });
            StartProgress(filesToExport.Count, true, Resources.file);

            string path = Formatting.CombinePath(recvDir, DateTime.UtcNow.ToFileName() + "." + AccountTask.LinkToSis);

            using (FileStream stream = Storage.CreateUncachedFile(path, 0, 0))
            {
                stream.WriteInt32(filesToExport.Count);
                foreach (byte[] hash in filesToExport)
                {
                    dataPosition++;
                    stream.WriteByte((byte)hash.Length);
                    stream.Write(hash);
                }
            }

            StopProgress();
        }

        /// <summary>
        /// Chunk callback for large files. It records the chunk's uncompressed end offset as the
        /// in-item position, the value that StoreResumeInfo saves for a resume.
        /// </summary>
        private void OnChunkCopied(ChunkInfo chunkInfo)
        {
            ProcessProgressChunk(chunkInfo);
            currentItemPosition = chunkInfo.UncompressedOffsetEnd;
            MarkPayloadPosition();
            UpdateProgressMessage();
        }

        /// <summary>
        /// Called after each chunk and entry. It updates the payload offset, throws if the task was
        /// canceled, applies the hard limit, and sends a position when enough data or time has
        /// passed.
        /// </summary>
        private void MarkPayloadPosition()
        {
            payloadPosition = payloadPositionStartOffset + ioStream.BytesRead;
            cancellationToken.ThrowIfCancellationRequested();

            // Stored small and large sizes plus the position inside the current item; for example,
            // 9 GB stored plus 2 GB of the current file against a 10 GB limit counts as over the
            // limit.
            long itemPosition = largeFileSize + smallFileSize + currentItemPosition;
            if (itemPosition > hardLimit)
            {
                long limit = hardLimit;
                string limitText = limit.ToSizeString();
                // Raised to the maximum so that the breach is logged and acted on only once.
                hardLimit = long.MaxValue;
                // With cancel-on-over-limit, the task is terminated and the client gets a limit
                // message instead of a position; without it, the breach is only logged.
                if (SSGlobals.Settings.CancelBackupOnOverLimit)
                {
                    LogInfo("Account over limit detected on a {0} account", limitText);
                    Terminate(true);
                    SendAccountOverLimitToClient(itemPosition, limit);
                    return;
                }

                LogInfo("Account over limit detected on a {0} account", limitText);
            }

            long diff = payloadPosition - lastPayloadMark;
            // With a 4 MiB mark size, 1 MiB received 200 ms after the last mark sends nothing; the
            // same 1 MiB sends a position once 500 ms have passed.
            if (diff < clientPoolMarkSize && payloadMarkStopwatch.ElapsedMilliseconds < 500)
                return;

            SendPayloadPositionToClient();

            // The session is touched only after a position was sent and the touch interval has
            // elapsed.
            if (sessionStopwatch.ElapsedMilliseconds < sessionTouchInterval)
                return;

            if (sessionManager == null)
            {
                sessionManager = ssFactory.CreateSessionManager();
            }
            sessionManager.TouchSession(session);
            sessionStopwatch.Restart();
        }

        /// <summary>
        /// Once cancellation is requested, a position report becomes the single cancel message.
        /// Otherwise the offset is sent, and the mark and its timer restart.
        /// </summary>
        private void SendPayloadPositionToClient()
        {
            if (cancellationRequested)
            {
                SendCancellationToClient();
                return;
            }

            LogTrace("Sending payload position {0}", payloadPosition);
            clientResponder.SendPosition(payloadPosition);
            lastPayloadMark = payloadPosition;
            payloadMarkStopwatch.Restart();
            LogTrace("Sent payload position {0}", lastPayloadMark);
        }

        /// <summary>
        /// After cancellation no progress is sent, so the cancel message is the last thing the
        /// client sees.
        /// </summary>
        private void SendProgressToClient(long position, int fileCount)
        {
            if (cancellationRequested)
            {
                return;
            }

            LogTrace("Sending progress: {0} bytes, {1} files", position, fileCount);
            clientResponder.SendProgress(position, fileCount);
            LogTrace("Sent progress: {0} bytes, {1} files", position, fileCount);
        }

        /// <summary>
        /// Sent once. The session's lifetime is first shortened to 10 minutes.
        /// </summary>
        private void SendCancellationToClient()
        {
            if (cancellationSentToClient)
                return;

            cancellationSentToClient = true;
            LogDebug("Sending cancellation request to client");
            SetSessionTtl(TimeSpan.FromMinutes(10));
            clientResponder.SendCancel();
        }

        /// <summary>
        /// Sets the session's TTL and expiry time, and the session file's last write time to that
        /// expiry if the file exists. Any error is only logged, so the cancellation still goes out.
        /// </summary>
        private void SetSessionTtl(TimeSpan ttl)
        {
            try
            {
                CallContext callContext = Globals.CallContext;
                if (callContext != null)
                {
                    callContext.Session.SessionTtl = ttl;
                    callContext.Session.Expire = DateTime.UtcNow + callContext.Session.SessionTtl;
                    var info =
                        new FileInfo(Formatting.CombinePath(Globals.BaseSettings.SessionsPath, callContext.Session.SessionName));
                    if (info.Exists)
                    {
                        info.LastWriteTimeUtc = callContext.Session.Expire;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(LogLevel.Debug, @"Could not set TTL on backup session: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Shares the sent flag with cancellation, so an over-limit message is sent only if no
        /// cancel went out first.
        /// </summary>
        private void SendAccountOverLimitToClient(long size, long limit)
        {
            if (cancellationSentToClient)
                return;

            cancellationSentToClient = true;
            LogDebug("Sending account limit exceeded to client");
            clientResponder.SendLimitExceeded(size, limit);
        }

        /// <summary>
        /// Receives a small file into the fixed buffer, records its reference in the data index,
        /// and appends it with its chunk index to a data file unless it is a self-referencing patch
        /// or a duplicate.
        /// </summary>
        private void ReceiveSmallFile(
            PayloadReader payloadReader,
            DataPayloadEntry entry,
            Thumbprint prePatchThumbprint,
            DataIndex dataIndex)
        {
            // A MemoryStream over an existing array cannot grow, so data larger than the buffer
            // throws instead of allocating; SetLength(0) empties it for this file.
            var memoryStream = new MemoryStream(smallFileBuffer, 0, smallFileBuffer.Length, writable: true,
                publiclyVisible: true);
            memoryStream.SetLength(0);
            smallFileChunkIndex.SetLength(0);

            // Reset here so that only this file's chunks can mark it as a real patch.
            someChunksNeedPrePatchData = false;
            ChunkedDecompressionStreamGen3.VerifyAndCopyStream(
                entry.Key,
                entry.Stream,
                memoryStream,
                smallFileChunkIndex,
                ProcessProgressChunk);

            ThumbprintPayloadEntry thumbprint = ReadThumbprintEntry(payloadReader);
            Thumbprint thumbprintValue = thumbprint.Thumbprint;

            smallFileCount++;
            smallFileSize += memoryStream.Length;
            UpdateProgressMessage();

            // A patch whose result equals its own base changed nothing, so only an unchanged
            // reference is recorded.
            if (thumbprintValue.Equals(prePatchThumbprint))
            {
                LogDebug(@"Discarding small patch file that refers to itself: {0}", thumbprintValue);
                dataIndex.AddUnchangedReference(thumbprintValue, pendingReference: true);
                return;
            }

            // With allowCreate false, a non-null result means the thumbprint was already indexed,
            // so this data is a duplicate and is not stored again.
            bool duplicateFileReference = dataIndex.AddReference(thumbprintValue, 1, -1, 0, Thumbprint.Empty,
                    mustExist: false, allowCreate: false, pendingReference: true) != null;

            if (duplicateFileReference)
            {
                LogDebug(@"Discarding duplicate small file: {0}", thumbprintValue);
                return;
            }

            bool unpatched = false;
            long prePatchBaseSize = 0L;

            // A patch with no patch chunks carries the whole file, so it is stored as a base file
            // but still counted in the patch statistics.
            if (!prePatchThumbprint.IsEmpty)
            {
                prePatchBaseSize = prePatchThumbprint.Size;
                if (!someChunksNeedPrePatchData)
                {
                    LogTrace("Changing small patch to base file as no parent chunks are required from {0}",
                        prePatchThumbprint);
                    prePatchThumbprint = Thumbprint.Empty;
                    unpatched = true;
                }
            }

            // Both streams were left at their end by the copy and must be rewound before they are
            // appended.
            memoryStream.Position = 0;
            smallFileChunkIndex.Position = 0;
            var dataFile = DataFileGen3.AppendSmallFile(
                dataIndex,
                thumbprintValue,
                prePatchThumbprint,
                entry.Key,
                memoryStream,
                smallFileChunkIndex,
                this.cancellationToken);

            AddFileToDataIndex(dataFile, dataIndex);

            if (dataFile.IsPatch || unpatched)
            {
                patchFileCount++;
                patchFileSize += dataFile.DataLength;
                patchFileSizeBase += prePatchBaseSize;
                patchFileSizeResulting += thumbprintValue.Size;
                if (unpatched)
                {
                    unpatchedFileCount++;
                    unpatchedFileSizeCompressed += dataFile.DataLength;
                }
            }
        }

        /// <summary>
        /// Receives one large file into a .partial file with a .chunks chunk index, then, once the
        /// thumbprint is known, discards it as self-referencing or duplicate, reuses an existing
        /// local or global copy, or moves it into the data directory. With resume set, it appends
        /// to the existing partial file from currentItemPosition.
        /// </summary>
        private void ReceiveLargeFile(
            PayloadReader payloadReader,
            Stream stream,
            Thumbprint prePatchThumbprint,
            DataIndex dataIndex,
            bool resume)
        {
            // Both paths depend on the item ID, which lets a later request find the same files;
            // LoadResumeInfo builds the same .partial name.
            var temporaryFilePath = Formatting.CombinePath(recvDir, backupIndexId + "." + currentItemId.ToInvariantString() + ".partial");
            var chunkIndexFilePath = Path.ChangeExtension(temporaryFilePath, ".chunks");

            bool fileReceiveComplete = false;
            bool corruptFileResumeFault = false;
            DataFileGen3 dataFile = null;

            try
            {
                FileStream chunkIndexFileStream;
                if (resume)
                {
                    // A resume opens the existing chunk index and appends to it; a fresh file
                    // creates or truncates it.
                    chunkIndexFileStream = Storage.CreateFileWithDeleteRights(chunkIndexFilePath, FileMode.Open);
                    chunkIndexFileStream.Seek(0L, SeekOrigin.End);
                }
                else
                {
                    chunkIndexFileStream = Storage.CreateFileWithDeleteRights(chunkIndexFilePath, FileMode.Create);
                }

                // Counted before receipt so the progress message includes the file being received.
                largeFileCount++; // The rest is updated after receipt
                UpdateProgressMessage();

                long dataLengthBefore = 0;

                Thumbprint thumbprint;
                InstanceEntry instanceEntry;
                string thumbprintFileName;

                string location;

                try
                {
                    // The thumbprint is unknown until the thumbprint entry after the data arrives,
                    // so the file starts with an empty one and gets it later.
                    dataFile = new DataFileGen3(
                        DataDir,
                        dataKey,
                        Thumbprint.Empty,
                        false,
                        CryptoStreamMode.Write,
                        cancellationToken)
                    {
                        PrePatchThumbprint = prePatchThumbprint,
                        CustomEncryptionKey = payloadReader.Key,
                        Path = temporaryFilePath,
                        ChunkIndexStream = chunkIndexFileStream
                    };
                    long prePatchSize = 0;
                    long postPatchSize = 0;
                    bool unpatched = false;

                    // On a resume, this list receives the encryption header of the existing
                    // partial file, so that copying can continue the chunk stream from the saved
                    // position.
                    List<byte[]> resumeEncryptionHeader = resume ? new List<byte[]>() : null;

                    using (Stream dataStream = dataFile.GetDataStreamForWriting(resume, resumeEncryptionHeader))
                    {
                        try
                        {
                            prePatchSize = dataFile.PrePatchThumbprint.SizeOrDefault;
                            dataLengthBefore = dataFile.DataLength;

                            if (resume)
                            {
                                ChunkedDecompressionStreamGen3.VerifyAndCopyChunks(
                                    resumeEncryptionHeader,
                                    stream,
                                    dataStream,
                                    chunkIndexFileStream,
                                    OnChunkCopied,
                                    currentItemPosition);
                            }
                            else
                            {
                                // Cleared so that a patch whose chunks never refer to the base can
                                // be turned into a base file.
                                someChunksNeedPrePatchData = false; // Detect simple patches
                                ChunkedDecompressionStreamGen3.VerifyAndCopyStream(
                                    payloadReader.Key,
                                    stream,
                                    dataStream,
                                    chunkIndexFileStream,
                                    OnChunkCopied);
                                if (!someChunksNeedPrePatchData && !prePatchThumbprint.IsEmpty)
                                {
                                    LogTrace("Changing patch to base file as no parent chunks are required from {0}",
                                        prePatchThumbprint);
                                    dataFile.PrePatchThumbprint = Thumbprint.Empty;
                                    unpatched = true;
                                }
                            }
                            LogTrace("Chunk copying completed at payload position {0}", payloadPosition);
                        }
                        catch (ErrorChunkException exception)
                        {
                            LogException(LogLevel.Debug, @"Client aborted the file: " + exception.Message, exception);
                            dataFile.ChunkIndexStream = null;
                            dataStream.Dispose();

                            corruptFileResumeFault = true;
                            return;
                        }
                        catch (Exception exception)
                        {
                            LogException(LogLevel.Debug, exception.Message, exception);
                            dataFile.ChunkIndexStream = null;
                            dataStream.Close();

                            largeFileSize += dataFile.DataLength - dataLengthBefore;
                            throw;
                        }

                        var thumbnailEntry = ReadThumbprintEntry(payloadReader);
                        thumbprint = thumbnailEntry.Thumbprint;

                        dataFile.Thumbprint = thumbprint;
                        LogTrace(@"Received thumbprint: {0}", thumbprint);
                    }

                    // Closes the data stream chain so the data length is final before the sizes
                    // are added up.
                    dataFile.DisposeChain();

                    largeFileSize += dataFile.DataLength - dataLengthBefore;

                    if (dataFile.IsPatch || unpatched)
                    {
                        patchFileCount++;
                        patchFileSize += dataFile.DataLength;
                        patchFileSizeBase += prePatchSize;
                        patchFileSizeResulting += thumbprint.Size;
                        if (unpatched)
                        {
                            unpatchedFileCount++;
                            unpatchedFileSizeCompressed += dataFile.DataLength;
                        }
                    }

                    // Marks the chunk index for deletion when its handle closes in the finally
                    // block below, because a completed file no longer needs it for resuming.
                    FileSystem.DeleteOpenFileOnClose(chunkIndexFileStream.SafeFileHandle, chunkIndexFilePath);
                }
                finally
                {
                    chunkIndexFileStream.Close();
                }

                // From here on, a failure happens after the data was fully received, so the catch
                // below still moves the payload mark past this item.
                fileReceiveComplete = true;
                currentItemPosition = 0;

                if (thumbprint.Equals(dataFile.PrePatchThumbprint))
                {
                    LogDebug(@"Discarding patch file that refers to itself: {0}", dataFile);
                    dataIndex.AddUnchangedReference(thumbprint, pendingReference: true);
                    Storage.DeleteFile(dataFile.Path);
                    return;
                }

                // Only an entry that is present on disk counts as a duplicate; the new copy is
                // dropped, and just a pending reference is added.
                instanceEntry = dataIndex.GetEntry(thumbprint);
                if (instanceEntry != null && instanceEntry.PresentOnDisk)
                {
                    LogDebug(@"Discarding duplicate file: {0}", thumbprint);
                    AddDuplicateFileToDataIndex(dataFile, dataIndex);
                    Storage.DeleteFile(dataFile.Path);
                    return;
                }

                thumbprintFileName = thumbprint.GetFileName();
                location = Formatting.CombinePath(
                    DataDir,
                    thumbprintFileName);

                // If the global directory already holds this file, a hard link puts it at the
                // local location, and the received copy becomes unnecessary.
                bool createdGlobalHardlink = false;
                if (globalDir != null)
                {
                    string globalLocation = Formatting.CombinePath(globalDir, thumbprintFileName);
                    if (FileSystem.CreateHardLink(globalLocation, location))
                    {
                        LogTrace(@"Imported existing SIS file {0} to {1}", globalLocation, location);
                        createdGlobalHardlink = true;
                    }
                }

                // An existing local file, linked or not, is opened and indexed in place of the
                // received copy. If opening fails, the received copy is used instead.
                bool fileExists = createdGlobalHardlink || FileSystem.Exists(location);
                if (fileExists)
                {
                    LogTrace(@"Attempting to re-use existing local file {0}", location);
                    try
                    {
                        using (var dataFileSrc = new DataFileGen3(
                            DataDir,
                            dataKey,
                            thumbprint,
                            false,
                            CryptoStreamMode.Read,
                            cancellationToken))
                        {
                            dataFileSrc.Open();
                            InstanceEntry srcInstanceEntry = AddFileToDataIndex(dataFileSrc, dataIndex);
                            LogTrace(@"Imported existing file {0}", srcInstanceEntry);
                        }

                        dataFile.DisposeChain(); // Close the file
                        Storage.DeleteFile(temporaryFilePath);
                        return;
                    }
                    catch (Exception e)
                    {
                        LogDebug(e, @"Unable to re-use local file {0}: {1}", thumbprintFileName, e.Message);
                    }
                }
                else
                {
                    LogTrace(@"No existing local file {0}", thumbprintFileName);
                }

                InstanceEntry entry = AddFileToDataIndex(dataFile, dataIndex);
                // Only base files are exported to the global directory; patches depend on their
                // base.
                if (globalDir != null && !dataFile.IsPatch)
                {
                    filesToExport.Add(dataFile.HashForFileName);
                }

                FileSystem.MoveFileAndReplaceTarget(dataFile.Path, location);
                LogTrace(@"Imported {0}", entry);
            }
            catch (InvalidDataException exception)
            {
                LogException(LogLevel.Warn, string.Format("Backup of file with ItemID {0} cannot be resumed because its partial file on the StorageServer has been corrupted. This file will be skipped and the backup will continue", currentItemId), exception);
                var entry = new DataPayloadEntry(dataKey, payloadReader.Stream, currentItemId, PayloadEntryType.Full);
                SkipFile(payloadReader, entry, true);
            }
            catch
            {
                if (fileReceiveComplete)
                {
                    MarkPayloadPosition();
                }

                throw;
            }
            finally
            {
                if (dataFile != null)
                {
                    dataFile.DisposeChain();
                    if (corruptFileResumeFault)
                    {
                        Storage.DeleteFile(dataFile.Path);
                        currentItemPosition = 0;
                        Storage.DeleteFile(chunkIndexFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the version-2 resume file that LoadResumeInfo checks. For example, offset
        /// 10485760, item 42 and position 3145728 let a request with those three query values
        /// continue item 42 at that position. With offset zero there is nothing to resume, and the
        /// file is deleted.
        /// </summary>
        private void StoreResumeInfo()
        {
            if (payloadPosition == 0)
            {
                LogDebug("Deleting resume information file {0}", resumeFilePath);
                Storage.DeleteFile(resumeFilePath);
                return;
            }

            LogDebug("Storing resume position {0} for item {1} at position {2} in {3}",
                payloadPosition,
                currentItemId,
                currentItemPosition,
                resumeFilePath);

            using (FileStream resumeStream = Storage.CreateFile(resumeFilePath, 0))
            {
                resumeStream.WriteByte(2);
                resumeStream.WriteInt64(payloadPosition);
                resumeStream.WriteInt32(currentItemId);
                resumeStream.WriteInt64(currentItemPosition);
                resumeStream.WriteInt64(total);
            }
        }

        /// <summary>
        /// Builds an index entry for a data file: a full file entry for a base file, and a patch
        /// file entry that also records the base thumbprint for a patch.
        /// </summary>
        private static PhysicalFileEntry GetFileEntryForDataFile(DataFileGen3 dataFile)
        {
            if (!dataFile.IsPatch)
            {
                return new FullFileEntry
                           {
                               Thumbprint = dataFile.Thumbprint,
                               LocalSize = dataFile.DataLength
                           };
            }
            return new PatchFileEntry
                       {
                           Thumbprint = dataFile.Thumbprint,
                           PrePatchThumbprint = dataFile.PrePatchThumbprint,
                           LocalSize = dataFile.DataLength
                       };
        }

        /// <summary>
        /// Adds a pending reference with the file's length and base thumbprint, copies the
        /// small-file flag and volume ID, and marks the entry present on disk, which the duplicate
        /// check in ReceiveLargeFile reads.
        /// </summary>
        internal static InstanceEntry AddFileToDataIndex(DataFileGen3 dataFile, DataIndex dataIndex)
        {
            InstanceEntry entry = dataIndex.AddPendingReference(dataFile.Thumbprint, dataFile.DataLength,
                dataFile.PrePatchThumbprint);
            entry.IsSmallFile = dataFile.IsSmallFile;
            entry.VolumeId = dataFile.VolumeId; // Reserve volume ID

            entry.PresentOnDisk = true;
            return entry;
        }

        /// <summary>
        /// A duplicate only adds a pending reference; its own data is deleted, so the entry is not
        /// marked present on disk.
        /// </summary>
        private static void AddDuplicateFileToDataIndex(DataFileGen3 dataFile, DataIndex dataIndex)
        {
            dataIndex.AddPendingReference(dataFile.Thumbprint, dataFile.DataLength, dataFile.PrePatchThumbprint);
        }

        /// <summary>
        /// Gets the thumbprint of currentItemId. From the client index, it skips forward past
        /// entries that are not logical files or that have other item IDs, and throws when the
        /// index runs out. Otherwise, the next payload entry must be a thumbprint.
        /// </summary>
        private ThumbprintPayloadEntry ReadThumbprintEntry(PayloadReader payloadReader)
        {
            if (thumbprintsFromIndex)
            {
                while (entriesEnumerator.MoveNext())
                {
                    if (entriesEnumerator.Current.EntryType == MetaEntryType.LogicalFile &&
                        entriesEnumerator.Current.Entry is LogicalFileEntry entry &&
                        entry.ItemId == currentItemId)
                    {
                        LogDebug("Logical File Entry with ItemId={0} has Thumbprint {1}",
                            entry.ItemId, entry.Thumbprint);
                        return new ThumbprintPayloadEntry(entry.Thumbprint);
                    }
                }
                throw new ApplicationException("No more entries in client index");
            }

            if (payloadReader.ReadNextEntry(false) is ThumbprintPayloadEntry thumbprintEntry)
            {
                return thumbprintEntry;
            }
            throw new InvalidDataException("Expected a thumbprint entry");
        }

        /// <summary>
        /// Runs the base start-up. If the account is locked, it polls once a second, up to
        /// loginTimeout seconds, unless the account is busy with a restore or delete, in which case
        /// it fails at once.
        /// </summary>
        private void LogIn(int loginTimeout)
        {
            try
            {
                base.Execute();
            }
            catch (AccountLockedException)
            {
                LogWarn(Resources.Account_is_currently_locked_waiting_up_to_x_seconds_for_it_to_be_unlocked, loginTimeout);

                message = Resources.Waiting_for_account_to_be_unlocked;
                var loggedOn = false;

                if (!activityManager.GetAccountActivity(AccountGuid).Any(at =>
                                                                            at == ActivityType.Restore ||
                                                                            at == ActivityType.Delete))
                {
                    StartProgress(loginTimeout, true, Resources.second);
                    showProgressSpeed = false;

                    // itemPosition counts the seconds waited, so a 30-second timeout allows up to
                    // 30 login attempts, shown as progress in seconds.
                    while (!loggedOn && itemPosition < loginTimeout)
                    {
                        itemPosition++;
                        Thread.Sleep(1000);
                        loggedOn = activityManager.AccountLogin(activityType, this);
                    }
                    StopProgress();

                    // A successful login still fails if the account directory no longer exists.
                    if (loggedOn)
                    {
                        loggedOn = Directory.Exists(AccountDir);
                    }
                }

                if (!loggedOn)
                {
                    throw new AccountLockedException(Resources.Account_x_is_locked_busy_with_y.FormatWith(GroupAccountName,
                        ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid))), LogContext);
                }
            }
        }
    }
}
