/*
 * Copies or moves an account folder to another storage server or to the mirror. Execute checks the
 * target, waits while conflicting tasks hold the account and checks disk space. It then streams
 * every file outside Temp through a transaction opened on the target's data service. For a move it
 * also queues an event, logs out and deletes the local folder. InitParams sets the counters and
 * the blocking task kinds that IsAllowedTasksInProgress tests in Execute's wait loop.
 * GetTransferEntries is a separate static helper that lists a folder's files with relative paths
 * and pre-patch hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Comm.Sys.Accounts.Data;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.Common.Interface;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Move
{
    /// <summary>
    /// Sends an account to another storage server (task parameter StorageServer, host:port), or with
    /// MirrorSend to the mirror server, as the segments MoveReceive reads there: a header of
    /// name=value lines, then each file as a header (FileName, LastWriteTime) and its contents, and
    /// a last header with the FileName LastFileToken. A move then deletes the account here; a copy
    /// (DoNotDelete) keeps it.
    /// </summary>
    public class MoveSend : BackgroundTask
    {
        /// <summary>
        /// Sent as the FileName of the last header, so the receiver knows no more files follow.
        /// </summary>
        private const string LastFileToken = "LastFileToken";

        public MoveSend(FileStream taskFile) : base(taskFile)
        {
            InitParams();
        }

        /// <summary>
        /// Both constructors call the virtual InitParams, so an override runs before any subclass
        /// constructor body.
        /// </summary>
        public MoveSend(Dictionary<string, string> taskParams) : base(taskParams)
        {
            InitParams();
        }

        /// <summary>
        /// Set before sending from the files outside Temp; TotalAccountSize is their summed length
        /// and also the progress total.
        /// </summary>
        public long TotalAccountFiles { get; set; }

        public long TotalAccountSize { get; set; }

        /// <summary>
        /// TotalFilesSent and TotalSize grow as each file finishes; TotalSize also drives
        /// dataPosition and goes into the move event.
        /// </summary>
        public long TotalFilesSent { get; set; }

        public long TotalSize { get; set; }

        /// <summary>Gets or sets the callback that gives the throttle of the transfer its limit in bytes per second (set for mirror copies).</summary>
        public Func<ThrottleStream, int> OnGetNewMaxBytesPerSecond { get; set; }

        /// <summary>
        /// Resets the counters and makes Backup and MoveToVolume tasks on the account block the
        /// send until they finish.
        /// </summary>
        protected virtual void InitParams()
        {
            LogContext["color"] = Globals.BaseSettings.MoveColor;
            activityType = ActivityType.AccountMove;
            showProgressSpeed = true;
            ProhibitedConcurrentTasks.Add(ActivityType.Backup);
            ProhibitedConcurrentTasks.Add(ActivityType.MoveToVolume);
            TotalAccountFiles = 0;
            TotalAccountSize = 0;
            TotalFilesSent = 0;
            TotalSize = 0;
        }

        public override string GetTaskDescription() => "Account Move";

        /// <summary>True while a task that must not run beside this one is busy with the account.</summary>
        public virtual bool IsAllowedTasksInProgress(ref bool foundOne, ref bool didLog)
        {
            // With no match, FirstOrDefault yields the enum's zero value; a result of NotLoggedIn
            // or Unknown counts as nothing blocking.
            ActivityType busy = activityManager.GetAccountActivity(AccountGuid).Intersect(ProhibitedConcurrentTasks).FirstOrDefault();
            if (busy == ActivityType.NotLoggedIn || busy == ActivityType.Unknown)
            {
                return false;
            }

            foundOne = true;
            // The caller keeps didLog across polls, so the waiting message is logged once per wait
            // rather than every five seconds.
            if (!didLog)
            {
                SetMessageAndLog("Waiting for other {0} task to finish before continuing with " + GetTaskDescription(), busy.ToString());
                didLog = true;
            }

            return true;
        }

        public override void Execute()
        {
            // An account with no folder here has nothing to send, so the task is marked done at
            // once.
            if (AccountDir.IsNullOrEmpty() || !Directory.Exists(AccountDir))
            {
                isTaskDone = true;
                return;
            }

            bool mirrorSend = taskParams.GetValueOrDefault("MirrorSend", false);
            // MirrorSend ignores the StorageServer parameter and uses the configured mirror
            // address. Either way, target is host:port text used for the proxy, the disk check and
            // the move event.
            string target = mirrorSend ? SSGlobals.Settings.MirrorIPAndPort : taskParams.GetValueOrDefault("StorageServer", (string)null);
            if (target.IsNullOrEmpty())
            {
                LogWarn(Properties.Resources.Please_specify_a_target_StorageServer_or_a_target_StorageVolume_in_the_AccountMove_task);
                isTaskDone = true;
                return;
            }

            base.Execute();

            bool foundOne = false, didLog = false;
            // Polls every five seconds until no prohibited task holds the account; a termination
            // while waiting returns with the task not done.
            while (IsAllowedTasksInProgress(ref foundOne, ref didLog))
            {
                if (Terminated)
                {
                    return;
                }

                Thread.Sleep(5000);
            }

            bool isCopy = taskParams.GetValueOrDefault("DoNotDelete", false);
            LogInfo(isCopy ? Properties.Resources.Copy_account_x_to_StorageServer_at_y : Properties.Resources.Moving_account_x_to_StorageServer_at_y, GroupAccountName, target);

            // The mirror proxy is taken even when mirroring is disabled; any other target gets an
            // admin proxy with the configured admin password and SSL setting.
            ISSDataService dataService = mirrorSend
                ? SSGlobals.GetMirrorProxyEvenIfDisabled<ISSDataService>()
                : SPProxyFactory.Instance.GetProxy<ISSDataService>(target, "admin", SSGlobals.Settings.AdminPass, SSGlobals.Settings.IntraPlatformSslOnly);
            // When the target lacks space, only a warning is logged and the task returns without
            // being marked done.
            if (!SSUtils.CheckDiskSpace(dataService, target, out string diskMessage))
            {
                LogWarn(diskMessage);
                return;
            }

            // The separator appended to the Temp prefix keeps a sibling folder such as TempX from
            // also being excluded.
            string tempDir = AccountDir.CombinePath("Temp");
            List<FileInfo> files = new DirectoryInfo(AccountDir).EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(file => !file.FullName.StartsWith(tempDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                .ToList();
            TotalAccountFiles = files.Count;
            TotalAccountSize = files.Sum(file => file.Length);
            StartProgress(TotalAccountSize);

            Stream stream = null;
            // SaveAccountFiles hands back the stream to write into through the ref parameter; all
            // writes below go into it inside the transaction.
            using (ITransaction transaction = dataService.SaveAccountFiles(ref stream))
            {
                if (OnGetNewMaxBytesPerSecond != null)
                {
                    // The wrapper replaces stream, so every later write, headers included, passes
                    // through the throttle.
                    stream = new ThrottleStream(OnGetNewMaxBytesPerSecond, stream, true);
                }

                // The first segment, as name=value lines joined by ToSingleLine; Total gives the
                // receiver the size of the whole transfer.
                var header = new Dictionary<string, string>
                {
                    { "AccountGuid", AccountGuid },
                    { "AccountName", GroupAccountName },
                    { "ServerAddress", Globals.Host + ":" + SSGlobals.Settings.PublicPort },
                    { "DeleteBackupDir", true.ToString() },
                    { "Total", TotalAccountSize.ToInvariantString() }
                };
                if (taskParams.TryGetValue("ExtraMeta", out string extraMeta))
                {
                    header["ExtraMeta"] = extraMeta;
                }

                WriteSegment(stream, header.ToNameValueLines().ToSingleLine().ToUtf8());
                foreach (FileInfo file in files)
                {
                    // Returning here skips setting transaction.Completed, so the transaction is
                    // disposed without it.
                    if (Terminated)
                    {
                        return;
                    }

                    // The path is made relative with forward slashes, and the +1 drops the
                    // separator after AccountDir; for example, AccountDir\Data\ab12 becomes
                    // Data/ab12.
                    string fileName = file.FullName.Substring(AccountDir.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    // DateTime.ToBinary keeps the exact UTC ticks and kind, which
                    // DateTime.FromBinary can restore.
                    WriteSegment(stream, ("FileName=" + fileName + "\r\nLastWriteTime=" + file.LastWriteTimeUtc.ToBinary()).ToUtf8());
                    using (FileStream content = File.OpenRead(file.FullName))
                    {
                        // Unlike a header, the contents are not written with WriteSegment: a raw
                        // Int64 length taken from the open file comes first, then the bytes.
                        stream.WriteInt64(content.Length);
                        content.CopyTo(stream);
                    }

                    TotalFilesSent++;
                    TotalSize += file.Length;
                    dataPosition = TotalSize;
                }

                WriteSegment(stream, ("FileName=" + LastFileToken).ToUtf8());
                // The empty segment ends the series: the receiver reads until it.
                stream.WriteInt64(0);
                // Set only after the last header and the zero terminator are written.
                transaction.Completed = true;
            }

            LogInfo(Properties.Resources.Copied_x_in_y, TotalSize.ToSizeString(),
                GetProgressTimeAndSpeed(TaskStartTime.Value, DateTime.UtcNow, TotalSize));

            // A copy keeps the local account. A move queues an event naming the new server,
            // releases this task's hold on the account, then deletes the local folder with the
            // Move reason.
            if (!isCopy)
            {
                ssFactory.CreateEventManager().QueueEvent(new AccountMoveEventArgs
                {
                    AccountGuid = AccountGuid,
                    AccountId = accountSettings?.AccountId,
                    GroupId = accountSettings?.GroupId,
                    NewStorageServer = target,
                    MoveSource = Globals.Host,
                    Size = TotalSize,
                    Files = TotalFilesSent
                });

                activityManager.AccountLogout(this);
                using (var delete = new Delete(AccountDir) { DeleteReason = DeleteReason.Move })
                {
                    delete.Execute();
                }
            }

            // Reached only when every file was sent, for a copy and a move alike.
            isTaskDone = true;
        }

        /// <summary>
        /// The files of an account folder to transfer: the given entries of the folder itself and
        /// every file of its sub-folders except Temp, each with its path relative to the folder;
        /// a data file (under Data, no extension) carries the hash of the file it is patched against.
        /// </summary>
        public static IEnumerable<FileTransferInfo> GetTransferEntries(string root, IEnumerable<FileInformation> entries, Func<string, byte[]> getPrePatchHash)
        {
            // Only top-level folders other than Temp (case-insensitive) are walked recursively;
            // files directly in root come from the caller's entries, with directories skipped.
            IEnumerable<FileInformation> subFolderFiles = Directory.GetDirectories(root)
                .Where(dir => !Path.GetFileName(dir).Equals("Temp", StringComparison.OrdinalIgnoreCase))
                .SelectMany(dir => Renvinex.Utilities.Storage.FileSystem.GetEntries(dir, ReturnDirectories.Never, SearchOption.AllDirectories));
            foreach (FileInformation file in entries.Where(entry => !entry.IsDirectory).Concat(subFolderFiles))
            {
                // Trimming root's trailing slash makes the +1 skip exactly one separator; for
                // example, root C:\Acc\ and file C:\Acc\Data\f1 give Data\f1.
                string relativePath = file.FullPath.Substring(root.TrimEnd('/', '\\').Length + 1);
                // For example, Data\f1 counts as a data file, while Data\index.dat does not
                // because of its dot.
                bool dataFile = relativePath.StartsWith("Data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                                file.Name.IndexOf('.') < 0;
                byte[] prePatchHash = null;
                if (dataFile)
                {
                    try
                    {
                        // If the callback throws, prePatchHash stays null.
                        prePatchHash = getPrePatchHash(file.FullPath);
                    }
                    catch (Exception)
                    {
                        // A file whose header cannot be read is sent as a plain copy.
                    }
                }

                // The method is an iterator, so the folder scan runs only as the caller enumerates
                // the results.
                yield return new FileTransferInfo(relativePath, dataFile, file.LastWriteTimeUtc, file.Size, prePatchHash);
            }
        }

        /// <summary>Writes one segment: its length as a 64-bit value, then its bytes.</summary>
        private static void WriteSegment(Stream stream, byte[] bytes)
        {
            stream.WriteInt64(bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
