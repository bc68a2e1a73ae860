/*
 * Sends a generation-1 account's new backup index files and briefcase files to the mirror server,
 * or, when the mirror has no previous backup and a catch-up folder is set, copies them there
 * instead. Execute checks the account, logs in, reads the mirror's account status and asks
 * GetFilesToSend which index files to send. It then collects each index's companion files along
 * with recently changed briefcase files. Each group is streamed by SendFiles through a throttled
 * stream inside its own transaction, which is marked completed only when the task was not
 * terminated. The fields sourceFiles, resumableFiles, total and dataPosition carry state between
 * these methods and Finalise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common.Enums;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Microsoft.Extensions.DependencyInjection;
using Renvinex.Utilities;
using Renvinex.Utilities.Network;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Collections;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen1
{
    /// <summary>
    /// this task sends all the indexes files just after a backup completes
    /// </summary>
    public class MirrorSyncIndex : MirrorSyncBase
    {
        /// <summary>
        /// Constructor with no parameters for serialisation.
        /// </summary>
        public MirrorSyncIndex()
        {
            // This form sets the progress message but not showProgressSpeed, unlike the other two;
            // all three constructors end in ProhibitedTasks.
            LogContext["color"] = BaseSettings.MirrorColor;
            this.activityType = ActivityType.MirrorSyncIndex;
            this.message = Resources.Synchronising_backup_index_files;
            ProhibitedTasks();
        }

        /// <summary>
        /// Constructor for resuming a serialised task
        /// </summary>
        /// <param name="taskFile"></param>
        public MirrorSyncIndex(FileStream taskFile) : base(taskFile)
        {
            LogContext["color"] = BaseSettings.MirrorColor;
            this.activityType = ActivityType.MirrorSyncIndex;
            this.showProgressSpeed = true;
            ProhibitedTasks();
        }

        /// <summary>
        /// Constructor for a new task.
        /// </summary>
        /// <param name="account"></param>
        public MirrorSyncIndex(string account)
        {
            LogContext["color"] = BaseSettings.MirrorColor;
            this.Initialise(account);
            this.activityType = ActivityType.MirrorSyncIndex;
            this.showProgressSpeed = true;
            ProhibitedTasks();
        }

        /// <summary>
        /// The main execution of the task.
        /// </summary>
        public override void Execute()
        {
            // Nothing can be synced without the account folder and both settings objects, so the
            // task is marked done at once.
            if (!Directory.Exists(AccountDir) || accountSettings == null || LocalSettings == null)
            {
                isTaskDone = true;
                return;
            }

            // A failed login returns before the try block, leaving isTaskDone unset.
            if (!DoLogin())
            {
                return;
            }

            if (!CheckConversionStage())
            {
                isTaskDone = true;
                return;
            }

            try
            {
                // Returns inside the try block still pass through the finally logout.
                if (this.MirrorAccountService == null) { return; }

                this.StartTelemetryOperation("Sync Indexes (Gen1)", "Mirror");

                //Get the status
                this.MirrorAccountStatus = this.MirrorAccountService.GetAccountStatus(this.AccountGuid);

                // The mirror's data key is cached under the account Guid only when none is cached
                // yet and the status carries a non-empty one.
                if (!SSGlobals.DataKeyCache.ContainsKey(this.AccountGuid) &&
                    this.MirrorAccountStatus.DataKey.SafeLength() > 0)
                {
                    SSGlobals.DataKeyCache[this.AccountGuid] = this.MirrorAccountStatus.DataKey.Range(0);
                    this.dataKey = this.MirrorAccountStatus.DataKey;
                }

                // An AccountVer of 5 ends the task quietly, with no done message.
                if (this.MirrorAccountStatus.AccountVer == 5)
                {
                    LogInfo(Resources.Skipping_Mirror_Account_has_not_been_upgraded_yet);
                    this.isTaskDone = true;
                    this.SkipDoneMessage = true;
                    return;
                }

                long indexTotal = 0;
                long briefTotal = 0;

                // Index.dat in the briefcase folder gates the briefcase upload: it must exist, and
                // it must be newer than LastBriefDate unless LastBriefDate is null.
                string ciFilePath = Formatting.CombinePath(this.BriefDir, "Index.dat");
                List<FileInformation> indexesToTransfer = new List<FileInformation>();

                this.LogDebug("Generation 1 account detected.");
                // False means either termination or a finished catch-up copy; in the catch-up case
                // GetFilesToSend sets isTaskDone itself.
                if (!this.GetFilesToSend(indexesToTransfer, ref indexTotal, ref briefTotal))
                {
                    return;
                }

                SortedList<string, FileInfo> briefFilesToSend = new SortedList<string, FileInfo>();
                if (File.Exists(ciFilePath) &&
                    (this.MirrorAccountStatus.LastBriefDate == null ||
                    new FileInfo(ciFilePath).LastWriteTimeUtc > this.MirrorAccountStatus.LastBriefDate.Value))
                {
                    this.sourceFiles = new SortedList<string, FileInfo>();
                    IEnumerable<FileInformation> briefCaseFiles = FileSystem.GetEntries(this.BriefDir);

                    foreach (var file in briefCaseFiles)
                    {
                        if (this.Terminated)
                        {
                            return;
                        }

                        //Check if this file has been modified since the last sync, give 2 seconds lee way for system variance
                        if (this.MirrorAccountStatus.LastBriefDate != null &&
                            file.LastWriteTimeUtc - this.MirrorAccountStatus.LastBriefDate.Value <=
                            TimeSpan.FromSeconds(2))
                        {
                            continue;
                        }

                        briefTotal += file.Size;
                        briefFilesToSend.Add(file.Name, new FileInfo(file.FullPath));
                    }
                }

                // Nothing new exists for either upload, so the task finishes without a done
                // message.
                if (indexesToTransfer.Count == 0 && briefFilesToSend.Count == 0)
                {
                    this.LogDebug("MirrorServer index files are current");
                    this.isTaskDone = true;
                    this.SkipDoneMessage = true;
                    return;
                }

                this.sourceFiles = new SortedList<string, FileInfo>();
                if (indexesToTransfer.Count > 0)
                {
                    // SendFiles reads resume offsets from this list, and a new empty list means
                    // each file is sent from its first byte.
                    this.resumableFiles = new SortedList<string, long>(0);
                    foreach (FileInformation indexFile in indexesToTransfer)
                    {
                        //Get a list of all files associated with that index
                        string fileMask = Path.GetFileNameWithoutExtension(indexFile.Name);
                        // Each selected index pulls in every backup-folder file whose name starts
                        // with the index name minus its extension, except .patch files.
                        IEnumerable<FileInformation> filesToTransfer = FileSystem.GetEntries(this.BackupDir).Where(f => f.Name.StartsWith(fileMask) && !f.ExtensionIs(".patch"));

                        foreach (var file in filesToTransfer)
                        {
                            indexTotal += file.Size;
                            this.sourceFiles.Add(file.Name, new FileInfo(file.FullPath));
                        }
                    }

                    // Adds 50 per collected file to total, so 8 files add 400; SendFiles writes
                    // total into its preamble, and total is replaced by the byte totals once both
                    // uploads finish.
                    this.total += (sourceFiles.Count * 50);
                }

                Stopwatch sw = Stopwatch.StartNew();

                if (this.sourceFiles.Count > 0)
                {
                    this.StartProgress(indexTotal);
                    
                    if (this.InSecureDataService == null)
                    {
                        return;
                    }

                    Stream rawStream = null;
                    // SaveBackupIndexFiles supplies the raw stream through its ref argument; the
                    // ThrottleStream wraps it, limits the rate through OnGetNewMaxBytesPerSecond
                    // and copies bytes written into dataPosition, which Finalise reports.
                    using (ITransaction transaction = this.InSecureDataService.SaveBackupIndexFiles(ref rawStream, this.accountSettings.Generation))
                    {
                        using (Stream stream = new ThrottleStream(this.OnGetNewMaxBytesPerSecond, rawStream)
                        {
                            OnProgress = bcs => { this.dataPosition = bcs.BytesWritten; }
                        })
                        {
                            try
                            {
                                SendFiles(stream, this.sourceFiles);
                            }
                            catch (IOException ex)
                            {
                                // An IOException abandons the upload without setting
                                // transaction.Completed, and the task stays not done.
                                this.LogException(NLog.LogLevel.Warn, "Index files could not be sent; account may be locked.", ex);
                                return;
                            }
                        }

                        // SendFiles returns early on termination, so this check keeps a partial
                        // upload from being marked completed.
                        if (this.Terminated)
                        {
                            return;
                        }

                        transaction.Completed = true;
                    }
                }

                if (briefFilesToSend.Count > 0)
                {
                    // Briefcase files go in a separate transaction with a fresh, empty resume
                    // list; unlike the index upload, an IOException here is not caught and leaves
                    // through the finally logout.
                    this.resumableFiles = new SortedList<string, long>(0);
                    this.LogInfo(Resources.Sending_x_to_MirrorServer, Formatting.QuantStr(briefFilesToSend.Count, Resources.BriefCase_file));
                    this.StartProgress(briefTotal);
                    
                    if (this.InSecureDataService == null)
                    {
                        return;
                    }

                    Stream rawStream = null;
                    using (ITransaction transaction = this.InSecureDataService.SaveBriefCaseFiles(ref rawStream))
                    {
                        using (Stream stream = new ThrottleStream(this.OnGetNewMaxBytesPerSecond, rawStream)
                        {
                            OnProgress = bcs => { this.dataPosition = bcs.BytesWritten; }
                        })
                        {
                            SendFiles(stream, briefFilesToSend);
                        }

                        if (this.Terminated)
                        {
                            return;
                        }

                        transaction.Completed = true;
                    }
                }

                sw.Stop();
                // The index and briefcase byte counts replace total, and MirrorLastIndexSync is
                // stamped only when both uploads got through.
                this.total = indexTotal + briefTotal;
                this.isTaskDone = true;
                this.LocalSettings.MirrorLastIndexSync = DateTime.UtcNow;
            }
            finally
            {
                // Logs the account out on every exit from the try block, including early returns
                // and exceptions.
                this.activityManager.AccountLogout(this);
            }
        }

        /// <summary>
        /// Go through the backup folder and work out the files which should be sent to the mirror.
        /// </summary>
        /// <param name="indexesToTransfer">List of indexes to transfer.</param>
        /// <param name="indexTotal">The total size of the indexes.</param>
        /// <param name="briefTotal">The total size of the briefcase.</param>
        /// <returns>True for a normal run, false for terminated/as a catchup.</returns>
        private bool GetFilesToSend(List<FileInformation> indexesToTransfer, ref long indexTotal, ref long briefTotal)
        {
            string ciFilePath = Formatting.CombinePath(this.BriefDir, "Index.dat");
            // Candidates are backup-folder entries ending in .index, .ToAdd or .Added.
            IEnumerable<FileInformation> backupFiles = FileSystem.GetEntries(this.BackupDir).Where(file => file.ExtensionIs(".index") || file.ExtensionIs(".ToAdd") || file.ExtensionIs(".Added"));

            if (this.MirrorAccountStatus.LastBackupDate != null)
            {
                DateTime lastBackupDate = this.MirrorAccountStatus.LastBackupDate.Value;
                this.LogDebug("Last mirror backup date {0}", lastBackupDate);

                // Trimming trailing separators before adding 1 makes the start land on the first
                // character of the file name whether or not BackupDir ends in a separator; the
                // next 14 characters are parsed as the file's date.
                int startIndex = this.BackupDir.TrimEnd(PathSeparators).Length + 1;
                // The filter runs as AddRange enumerates, tracing each path; only files dated
                // after the mirror's LastBackupDate are kept, and the catch-up copy below is never
                // reached on this path.
                indexesToTransfer.AddRange(backupFiles.Where(index =>
                {
                    this.LogTrace(index.FullPath);
                    return Conversion.ToDateTime(index.FullPath.Substring(startIndex, 14)) > lastBackupDate;
                }));
                return true;
            }
            else
            {
                // With no LastBackupDate every candidate is sent, and a configured CatchupDir is
                // filled as well.
                indexesToTransfer.AddRange(backupFiles);
            }

            this.LogTrace("Found {0} indexes to transfer", indexesToTransfer.Count);

            // With a CatchupDir the files are copied to disk instead of sent: every file under
            // BackupDir, searched recursively, lands flat by name in
            // <CatchupDir>/<AccountGuid>/Backups, and briefcase files go to BriefCase when
            // Index.dat exists. Termination returns false without marking the task done, while
            // completion sets total and isTaskDone and also returns false, so Execute sends
            // nothing.
            if (this.CatchupDir != null)
            {
                string destination = Formatting.CombinePaths(this.CatchupDir, this.AccountGuid, "Backups");
                Directory.CreateDirectory(destination);
                this.LogInfo(Resources.Saving_all_index_files_to_mirror_catch_up_folder_x, destination);
                foreach (var file in FileSystem.GetEntries(this.BackupDir, ReturnDirectories.No, SearchOption.AllDirectories))
                {
                    if (this.Terminated)
                    {
                        return false;
                    }

                    Storage.CopyFile(file.FullPath, Formatting.CombinePath(destination, file.Name), false);
                    indexTotal += file.Size;
                }

                if (File.Exists(ciFilePath))
                {
                    destination = Formatting.CombinePaths(this.CatchupDir, this.AccountGuid, "BriefCase");
                    Directory.CreateDirectory(destination);
                    var briefCaseFiles = FileSystem.GetEntries(BriefDir);
                    foreach (var file in briefCaseFiles)
                    {
                        if (this.Terminated)
                        {
                            return false;
                        }

                        Storage.CopyFile(file.FullPath, Formatting.CombinePath(destination, file.Name), false);
                        briefTotal += file.Size;
                    }
                }

                this.total = indexTotal + briefTotal;
                this.isTaskDone = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finalise the task.
        /// </summary>
        /// <param name="dataSent">The amount of bytes sent to the mirror.</param>
        internal override void Finalise(out long dataSent)
        {
            // Reports the last BytesWritten value recorded by the ThrottleStream progress
            // callback.
            dataSent = this.dataPosition;
        }

        /// <summary>
        /// A human readable representation of the task.
        /// </summary>
        /// <returns>A string containing a human readable description of the task.</returns>
        public override string ToString()
        {
            return Resources.Synchronising_backup_index_files;
        }

        /// <summary>
        /// Every length is written as an Int64: first a preamble length and UTF-8 text with
        /// AccountGuid, Total and AccountName; then for each file a header length and header, the
        /// count of bytes that follow and the bytes; then a zero length. Headers are never empty,
        /// so the zero marks the end without ambiguity.
        /// </summary>
        private void SendFiles(Stream stream, IEnumerable<KeyValuePair<string, FileInfo>> files)
        {
            byte[] initbytes = Conversion.ToUtf8(
                "AccountGuid={0}\r\nTotal={1}\r\nAccountName={2}".FormatWith(this.AccountGuid, Conversion.ToInvariantString(this.total),
                this.GroupAccountName));
            stream.WriteInt64(initbytes.Length);
            stream.Write(initbytes);

            foreach (var file in files)
            {
                if (this.Terminated)
                {
                    return;
                }

                //If the file is <= 0 bytes skip it, changes will make sure it gets performed again the next.
                if (file.Value.Length == 0)
                {
                    this.LogDebug("Skipping zero-byte file: {0}", file.Key);
                    continue;
                }

                string fileHeader = $"FileName={file.Key}\r\nLastWriteTime=" + file.Value.LastWriteTimeUtc.ToBinary();
                long resumeAt;
                // A file missing from resumableFiles leaves resumeAt at 0, so the whole file is
                // sent.
                if (this.resumableFiles.TryGetValue(file.Key, out resumeAt))
                {
                    fileHeader += "\r\nResumeAt=" + resumeAt;
                }

                initbytes = Conversion.ToUtf8(fileHeader);
                stream.WriteInt64(initbytes.Length);
                stream.Write(initbytes);

                using (FileStream fileStream = Storage.ReadUncachedFile(file.Value.FullName))
                {
                    // For example, a 1000-byte file with ResumeAt=400 is read from position 400
                    // and announced as 600 bytes.
                    if (resumeAt > 0)
                    {
                        fileStream.Position = resumeAt;
                    }

                    stream.WriteInt64(fileStream.Length - resumeAt);
                    // The copy callback stops as soon as Terminated is set; the loop then returns
                    // at the next file without writing the closing zero.
                    fileStream.CopyTo(stream, (c, t) => !this.Terminated);
                }

                this.FilesSent++;
            }

            //End of the files
            stream.WriteInt64(0L);
        }
    }
}
