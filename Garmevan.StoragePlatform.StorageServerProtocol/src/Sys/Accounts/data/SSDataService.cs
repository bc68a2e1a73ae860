/*
 * Serves storage-server data operations that mostly take or return segmented streams. Each
 * stream-saving method first checks CommsTestFlag: in test mode it compares the leading data with
 * Constants.TestGuid and throws on a mismatch; otherwise it passes the stream to a move, mirror
 * (generation 1 or 3), briefcase or speed-test task. SaveDataIndex and GetAccountDirContents parse
 * a name/value header segment followed by data segments. The snapshot methods read the current
 * call's session, validate it, confine the requested file path to the session folder, and share
 * one BackupSnapshotUpload per session through session.Context. UploadSnapshot may be called
 * repeatedly with ranges before ImportSnapshotUpload queues the import and deletes the session
 * folder.
 */
namespace Garmevan.StoragePlatform.StorageServerProtocol.Sys.Accounts.Data {
    using System;
    using System.Collections.Generic;
    using System.Net;
    using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
    using Garmevan.StoragePlatform.Common;
    using Garmevan.StoragePlatform.Common.Interface;
    using Garmevan.StoragePlatform.Common.Web;
    using Garmevan.StoragePlatform.StorageServer;
    using Garmevan.StoragePlatform.StorageServer.Interface;
    using Garmevan.StoragePlatform.StorageServer.Structs;
    using Garmevan.StoragePlatform.StorageServer.Tasks;
    using Garmevan.StoragePlatform.StorageServer.Tasks.Mirror;
    using Garmevan.StoragePlatform.StorageServer.Tasks.Move;
    using NLog;

    using Renvinex.Utilities;
    using Renvinex.Utilities.Cryptography;
    using Renvinex.Utilities.Exceptions;
    using static Renvinex.Utilities.Storage;
    using Renvinex.Utilities.Strings;
    using Renvinex.Utilities.Compression;
    using Renvinex.Utilities.Collections;
    using Renvinex.Utilities.Streams;

    using IO = System.IO;
    using StringComparer = System.StringComparer;
    using StringComparison = System.StringComparison;

    /// <summary>
    /// Provides STORAGESERVER data services.
    /// </summary>
    public class SSDataService : ISSDataService {
        /// <summary>
        /// One logger shared by all instances; only the snapshot upload path writes to it.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="SSDataService"/> class.
        /// </summary>
        public SSDataService(IMirrorManager mirrorManager, IAccountManager accountManager, ISPSessionManager sessionManager, ISSTelemetryHelper telemetryHelper) {
            this.MirrorManager = mirrorManager;
            this.AccountManager = accountManager;
            this.SessionManager = sessionManager;
            this.TelemetryHelper = telemetryHelper;
        }

        /// <summary>
        /// The four managers are set once by the constructor and never replaced.
        /// </summary>
        private IMirrorManager MirrorManager { get; }

        private ISPSessionManager SessionManager { get; }

        private IAccountManager AccountManager { get; }

        private ISSTelemetryHelper TelemetryHelper { get; }

        /// <inheritdoc/>
        public bool CommsTestFlag { get; set; }

        /// <inheritdoc/>
        public string GetServerGuid() {
            return Globals.BaseSettings.ServerGuid;
        }

        /// <inheritdoc/>
        public Version GetServerVersion() {
            return Globals.Version;
        }

        /// <inheritdoc/>
        public ITransaction SaveAccountFiles(ref IO.Stream dataStream) {
            if (this.CommsTestFlag) {
                // Test mode reads a segment sized to the test GUID's length and compares its
                // string content; the exception is the failure signal to the caller.
                if (new SegmentStream(dataStream, Constants.TestGuid.Length).ContentsAsString() != Constants.TestGuid) {
                    throw new ApplicationException("Call FAILED");
                }

                return null;
            }

            // The using declaration disposes the task when the method returns, after Execute has
            // consumed the stream.
            using var task = new MoveReceive(dataStream);
            task.Execute();

            return null;
        }

        /// <inheritdoc/>
        public void MemSpeedTest(IO.Stream stream) {
            if (this.CommsTestFlag) {
                if (new SegmentStream(stream, Constants.TestGuid.Length).ContentsAsString() != Constants.TestGuid) {
                    throw new ApplicationException("Call FAILED");
                }

                return;
            }

            using var task = new SPSpeedTest();
            task.MemConsumer(stream);
        }

        /// <inheritdoc/>
        public void FileSpeedTest(IO.Stream stream) {
            if (this.CommsTestFlag) {
                if (new SegmentStream(stream, Constants.TestGuid.Length).ContentsAsString() != Constants.TestGuid) {
                    throw new ApplicationException("Call FAILED");
                }

                return;
            }

            using var task = new SPSpeedTest();
            task.FileConsumer(stream);
        }

        /// <inheritdoc/>
        public void GetMissingFiles(ref IO.Stream fileNameStream) {
            this.AccountManager.GetMissingFiles(fileNameStream);
        }

        /// <inheritdoc/>
        public DataStorageStatus GetMirrorDataStorageStatus() {
            return this.MirrorManager.GetDataStorageStatus();
        }

        /// <inheritdoc/>
        public DataStorageStatus GetDataStorageStatus() {
            return this.TelemetryHelper.GetDataStorageStatus();
        }

        /// <inheritdoc/>
        public IO.Stream GetDataFileList(string accountGuid, int sendInterval) {
            // This operation always throws NotSupportedException.
            throw new NotSupportedException();
        }

        /// <inheritdoc/>
        public ITransaction SaveDataIndex(ref IO.Stream stream) {
            if (this.CommsTestFlag) {
                if (new SegmentStream(stream, Constants.TestGuid.Length).ContentsAsString() != Constants.TestGuid) {
                    throw new ApplicationException("Call FAILED");
                }

                return null;
            }

            // Expected layout: segment 1 holds name/value tokens, segment 2 the data index, and an
            // optional segment 3 the hash map. A missing segment ends the call quietly with null.
            using (var segmentStream = new SegmentStream(stream, SegmentHeaderFormat.Double)) {
                if (!segmentStream.MoveToNextSegment()) {
                    return null; // nothing to do
                }

                // Keys are matched ignoring case, so "accountguid=..." is also found.
                var tokens = segmentStream.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);
                if (!tokens.TryGetValue("AccountGuid", out var accountGuid)) {
                    return null; // nothing to do
                }

                // The encrypted data key is base64-decoded and decrypted with AES-GCM. The key is
                // the SHA-256 hash of the UTF-8 string "accountGuid@serverGuid" (account "A" on
                // server "S" hashes "A@S"). The result replaces any cached key for that account.
                if (tokens.TryGetValue("DataKeyEnc", out var dataKeyEnc) && dataKeyEnc != null) {
                    var DataKeyEncKey = Conversion.ToUtf8(accountGuid + "@" + SSGlobals.Settings.ServerGuid).ToSHA256Hash();
                    SSGlobals.DataKeyCache[accountGuid] = dataKeyEnc.FromBase64().DecryptWithAesGCM(DataKeyEncKey);
                }

                if (!segmentStream.MoveToNextSegment()) {
                    return null; // nothing to do
                }

                this.MirrorManager.SaveDataIndex(accountGuid, segmentStream);

                // A present but empty third segment is skipped, so no hash map is saved.
                if (segmentStream.MoveToNextSegment() && segmentStream.Length != 0) {
                    this.MirrorManager.SaveHashMap(accountGuid, segmentStream);
                }
            }


            // No transaction object is produced on any path.
            return null;
        }

        /// <inheritdoc/>
        public ITransaction SaveBackupIndexFiles(ref IO.Stream segmentedDataStream, int generation) {
            if (this.CommsTestFlag) {
                if (new SegmentStream(segmentedDataStream, Constants.TestGuid.Length).ContentsAsString() != Constants.TestGuid) {
                    throw new ApplicationException("Call FAILED");
                }

                return null;
            }

            // Generations below 3 (including 0, 1 and 2) use the Gen1 receiver; 3 and above use
            // Gen3. For example, generation 2 goes to Gen1.
            if (generation < 3) {
                using var task = new StorageServer.Tasks.Mirror.Gen1.MirrorReceiveIndex(segmentedDataStream);
                task.Execute();
            } else {
                using var task = new StorageServer.Tasks.Mirror.Gen3.MirrorReceiveIndex(segmentedDataStream);
                task.Execute();
            }

            return null;
        }

        /// <inheritdoc/>
        public ITransaction SaveDataFiles(ref IO.Stream segmentedDataStream, int generation) {
            if (this.CommsTestFlag) {
                if (new SegmentStream(segmentedDataStream, Constants.TestGuid.Length).ContentsAsString() != Constants.TestGuid) {
                    throw new ApplicationException("Call FAILED");
                }

                return null;
            }

            if (generation < 3) {
                using var task = new StorageServer.Tasks.Mirror.Gen1.MirrorReceiveData(segmentedDataStream);
                task.Execute();
            } else {
                using var task = new StorageServer.Tasks.Mirror.Gen3.MirrorReceiveData(segmentedDataStream);
                task.Execute();
            }

            return null;
        }

        /// <inheritdoc/>
        public IO.Stream GetAccountDirContents(IO.Stream segmentedDataStream) {
            using (var segmentStream = new SegmentStream(segmentedDataStream, SegmentHeaderFormat.Double)) {
                if (!segmentStream.MoveToNextSegment()) {
                    // Missing input yields a one-segment stream saying "Total=0" instead of an
                    // error.
                    return new SegmentStream(SegmentHeaderFormat.Double, Conversion.ToUtf8("Total=0"));
                }

                var tokens = segmentStream.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);
                if (!tokens.ContainsKey("AccountGuid")) {
                    return new SegmentStream(SegmentHeaderFormat.Double, Conversion.ToUtf8("Total=0"));
                }

                if (!segmentStream.MoveToNextSegment()) {
                    return new SegmentStream(SegmentHeaderFormat.Double, Conversion.ToUtf8("Total=0"));
                }

                // Once AccountGuid is present, Count must also be present and numeric; int.Parse
                // throws on a non-numeric value. It sets how many paths are read, not the stream
                // length.
                var readCount = int.Parse(tokens["Count"]);
                var paths = new List<string>(readCount);
                var sortNeeded = false;
                // The second segment is deflate-compressed. Each entry is a UInt16 byte length
                // followed by that many UTF-8 bytes, then converted to local path separators.
                using (var inflateStream = segmentStream.Inflate()) {
                    string prevPath = null;
                    for (var i = 0; i < readCount; i++) {
                        var thisPrevPath = prevPath;
                        prevPath = inflateStream.ReadBytes(inflateStream.ReadUInt16()).FromUtf8().LocalizeSeparators();

                        paths.Add(prevPath);
                        // Set once any path compares ordinally below its predecessor: "b" then "a"
                        // turns sorting on, while "a","b","c" skip the sort.
                        if (thisPrevPath != null && !sortNeeded) {
                            sortNeeded = string.Compare(prevPath, thisPrevPath, StringComparison.Ordinal) < 0;
                        }
                    }
                }

                if (sortNeeded) {
                    paths.Sort();
                }

                // The path list is handed to a restore helper for the named account, which builds
                // the reply stream.
                return new MirrorRestore(tokens["AccountGuid"]).GetAccountDirContents(paths);
            }
        }

        /// <inheritdoc/>
        public ITransaction SaveBriefCaseFiles(ref IO.Stream segmentedDataStream) {
            if (this.CommsTestFlag) {
                if (new SegmentStream(segmentedDataStream, Constants.TestGuid.Length).ContentsAsString() != Constants.TestGuid) {
                    throw new ApplicationException("Call FAILED");
                }

                return null;
            }

            using var task = new MirrorReceiveBriefCase(segmentedDataStream);
            task.Execute();
            return null;
        }

        /// <inheritdoc/>
        public long GetSnapshotFileLength() {
            // All snapshot methods take their session and request from the current call context
            // instead of from parameters.
            var callContext = Globals.CallContext;
            var session = GetValidSnapshotSession(callContext);
            var httpRequest = callContext.Request;
            var filePath = GetValidSnapshotFilePath(session, httpRequest);

            // A file that does not exist yet reports length 0.
            return FileSystem.GetEntry(filePath)?.Size ?? 0;
        }

        /// <inheritdoc/>
        public HttpStatusCode UploadSnapshot() {
            var callContext = Globals.CallContext;
            var session = GetValidSnapshotSession(callContext);

            // The generation is filled once per session; later uploads reuse it. If the lookup
            // fails, the out variable's default value is stored.
            if (!session.ClientGeneration.HasValue) {
                this.AccountManager.TryGetGeneration(session.AccountGuid, out var acctGeneration);
                session.ClientGeneration = acctGeneration; // initialize the value
            }

            var httpRequest = callContext.Request;
            var filePath = GetValidSnapshotFilePath(session, httpRequest);
            // The range start gives the offset within the file at which this request's body is
            // written.
            var rangeStart = httpRequest.GetRangeHeader();
            var snapshotUploadTask = this.GetValidSnapshotUploadTask(session);

            snapshotUploadTask.SaveSnapshotFile(httpRequest.InputStream, filePath, httpRequest.ContentLength, rangeStart, session.ClientGeneration);
            _logger.Trace(Properties.Resources.Snapshot_file_saved);
            // A chunk at offset 0 returns 201 Created; any later chunk, such as one at offset
            // 4096, returns 202 Accepted.
            return rangeStart > 0 ? HttpStatusCode.Accepted : HttpStatusCode.Created;
        }

        /// <inheritdoc/>
        public void ImportSnapshotUpload() {
            var callContext = Globals.CallContext;
            var session = GetValidSnapshotSession(callContext);
            var snapshotUploadTask = this.GetValidSnapshotUploadTask(session);
            // The job GUID from the queued import is written to the response as a string, in the
            // requested format.
            var jobGuid = snapshotUploadTask.QueueSnapshotImportTask();

            callContext.Response.Serialize(jobGuid.ToString(), (callContext.Request.Accept));

            // Clean up session folder here to save space
            session.DeleteFolder();
        }

        /// <inheritdoc/>
        public void Dispose() {
        }

        /// <summary>
        /// Answers 401 if the call has no snapshot session, and 400 if the session lacks either
        /// location.
        /// </summary>
        private static SPHttpSnapshotSession GetValidSnapshotSession(CallContext callContext) {
            if (callContext.Session is not SPHttpSnapshotSession session) {
                throw new HttpException((int)HttpStatusCode.Unauthorized, Properties.Resources.InvalidSession);
            }

            if (session.Location.IsNullOrEmpty() || session.FolderLocation.IsNullOrEmpty()) {
                throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.InvalidSession);
            }

            return session;
        }

        private static string GetValidSnapshotFilePath(SPHttpSnapshotSession session, SPHttpRequest httpRequest) {
            // The "filename" query value is required and is treated as relative to the session
            // folder.
            if (!httpRequest.QueryParams.TryGetValue("filename", out var relativeFilePath)) {
                throw new HttpException((int)HttpStatusCode.BadRequest, Properties.Resources.Provide_fileName_argument);
            }

            // If the folder path already ends with the backup date, the file goes directly under
            // it; otherwise it goes under an account-GUID subfolder. For example, "/snap/F" with
            // account G and filename "/a/b.dat" gives "/snap/F/G/a/b.dat". Slashes become the
            // platform separator and leading separators are trimmed so the combine keeps the
            // folder prefix.
            if (session.FolderLocation.EndsWith(session.BackupDate)) {
                return EnsureWithinFolder(
                    session.FolderLocation,
                    Formatting.CombinePaths(session.FolderLocation, relativeFilePath.Replace('/', IO.Path.DirectorySeparatorChar).TrimStart(PathSeparators)));
            }

            return EnsureWithinFolder(
                session.FolderLocation,
                Formatting.CombinePaths(session.FolderLocation, session.AccountGuid ?? string.Empty, relativeFilePath.Replace('/', IO.Path.DirectorySeparatorChar).TrimStart(PathSeparators)));
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets exactly one trailing separator, so
        /// "/snap/F" does not match "/snap/Fx/...". A name like "../../x" that resolves outside the
        /// base gives 400. The unresolved path is returned as passed in.
        /// </summary>
        private static string EnsureWithinFolder(string baseFolder, string filePath) {
            var fullBase = IO.Path.GetFullPath(baseFolder).TrimEnd(PathSeparators) + IO.Path.DirectorySeparatorChar;
            var fullPath = IO.Path.GetFullPath(filePath);
            if (!fullPath.StartsWith(fullBase, StringComparison.Ordinal)) {
                throw new HttpException((int)HttpStatusCode.BadRequest, "Invalid file name");
            }

            return filePath;
        }

        private BackupSnapshotUpload GetValidSnapshotUploadTask(SPHttpSnapshotSession session) {
            // Locking on the session's account string keeps concurrent requests on one session
            // from creating two tasks. The first caller runs Execute; later callers get the same
            // task back from session.Context.
            lock (session.AccountGuid) {
                if (session.Context is BackupSnapshotUpload existingTask) {
                    return existingTask;
                }

                var snapshotUploadTask = new BackupSnapshotUpload(session, SessionManager);
                snapshotUploadTask.Execute();

                session.Context = snapshotUploadTask;
                return snapshotUploadTask;
            }
        }
    }
}
