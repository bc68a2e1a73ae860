using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Events;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;

using Renvinex.Utilities;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Streams;

using NLog;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Move {

    /// <summary>Task for moving an account to a different volume in Storage Server.</summary>
    public class MoveToVolume : BackgroundTask {

        // Overall generation of this account
        private readonly int generation = 1;

        // Report message governor
        private readonly Stopwatch messageUpdateGovernor = new Stopwatch();

        // Source account directory
        private readonly string root;

        // For checking local files against destination
        private Thread checkToSendThread;

        // Is true once local scanning is done and we know the total size to send
        private bool completedLocalScan = false;

        // Number of the file currently being sent
        private long currentSendFile = 0;

        // Destination account directory
        private string destAccountDir;

        // Destination temp directory
        private string destTempDir;

        // Name of the destination storage volume
        private string destVolume;

        // Enumerator for the files that need sending
        private IEnumerator<FileTransferInfo> filesToSendEnumerator;

        // Queue for files that need copying
        private BlockingCollection<FileTransferInfo> filesToSendQueue;

        // Enumerator for the local files to check
        private IEnumerator<FileTransferInfo> fileToCheckEnumerator;

        // Signals check to send has sent a file name in filesToSendQueue
        private readonly ManualResetEvent receivedFileNameToSendEvent = new ManualResetEvent(false);

        // How many files are in the whole account
        private long totalAccountFiles;

        // Total size of the account
        private long totalAccountSize;

        // Number of files that need sending
        private long totalSendFiles = 0;

        /// <summary>Constructor.</summary>
        public MoveToVolume(FileStream taskFile) : base(taskFile) {
            LogContext["color"] = Globals.BaseSettings.MoveColor;
            activityType = ActivityType.MoveToVolume;

            // The account directory is resolved before the settings fallback below, which reads
            // Settings.txt from it.
            root = ssFactory.CreateAccountManager().GetAccountDirectory(AccountGuid);

            exclusiveTask = true;

            if (accountSettings != null) {
                generation = accountSettings.Generation;
            }
            else {
                if (Directory.Exists(root)) {
                    // Settings are only created when the account directory exists, so a missing
                    // account keeps the default generation of 1.
                    accountSettings = AccountSettings.GetOrCreate(Formatting.CombinePath(root, "Settings.txt"), AccountGuid);
                    generation = accountSettings.Generation;
                }
            }
        }

        /// <summary>Runs the task.</summary>
        public override void Execute() {
            // With no host configured the task returns without marking itself done and without a
            // done message.
            if (Formatting.IsNullOrEmpty(Globals.Host)) {
                SkipDoneMessage = true;
                return;
            }

            if (!Directory.Exists(root)) {
                AccountDir = null;
                isTaskDone = true;
                return;
            }

            destVolume = taskParams.GetValueOrDefault("StorageVolume", (string)null);
            if (Formatting.IsNullOrEmpty(destVolume)) {
                LogWarn(Properties.Resources.Target_StorageVolume_not_specified);
                AccountDir = null;
                isTaskDone = true;
                return;
            }

            // The volume must already be registered with the server; names are compared
            // case-insensitively.
            if (!Array.Exists(SSGlobals.Settings.StorageVolumes, s => s.Equals(destVolume, StringComparison.OrdinalIgnoreCase))) {
                LogWarn(Properties.Resources.StorageVolume_x_has_not_been_added_as_a_volume_to_the_StorageServer_yet, destVolume);
                AccountDir = null;
                isTaskDone = true;
                return;
            }

            base.Execute();

            Initialise(accountGuid);

            SPDriveInfo dInfo = Storage.GetDriveInfo(destVolume);
            // Compares the account's on-disk size with free space on the target; the warning
            // reports the shortfall, e.g. 10 GB needed with 7 GB free reports 3 GB.
            if (localSettings != null && dInfo != null && localSettings.OnDiskSize > dInfo.AvailableFreeSpace) {
                LogWarn(Properties.Resources.There_is_not_enough_free_space_on_StorageVolume_x_to_move_the_account,
                    destVolume, (localSettings.OnDiskSize - dInfo.AvailableFreeSpace).ToSizeString());
                AccountDir = null;
                isTaskDone = true;
                return;
            }
            // Cleared so later settings reads are not served from the values used for the space
            // check.
            localSettings = null;

            message = Properties.Resources.Scanning_files;
            
            //Create the IEnumerable to stream back the list of data files 
            Func<string, byte[]> GetPrePatchHash = generation < 3 ?
                DataFileGen1.GetPrePatchHashForExistingFile : DataFileGen3.GetPrePatchHashForExistingFile;
            // Entries are streamed lazily, so scanning overlaps with copying on the check thread.
            IEnumerable<FileInformation> entries = (Storage.FileSystem.GetEntries(root));

            //Enumerator over the source files to check
            fileToCheckEnumerator = MoveSend.GetTransferEntries(root, entries, GetPrePatchHash).GetEnumerator();

            // Log account name
            LogInfo(Properties.Resources.Moving_account_x_to_Storage_Volume_y, GroupAccountName, destVolume);

            //Make sure destination exists
            destAccountDir = Formatting.CombinePath(destVolume, accountGuid);
            // Created before the check thread starts, since that thread hard-links and compares
            // files under this directory.
            Directory.CreateDirectory(destAccountDir);

            //Remove trailing path separator
            DataDir = DataDir.TrimEnd(Path.DirectorySeparatorChar);

            //Start check to send thread
            checkToSendThread = new Thread (CheckToCopy) {Name = "checkToSendThread"};
            // The queue must exist before the thread starts, because the thread adds to it
            // immediately.
            filesToSendQueue = new BlockingCollection<FileTransferInfo>();
            checkToSendThread.Start();

            //Wait for scanning to come back with some result, unless terminated
            do {
                //Wait 1 second to see if the check to send thread gets any result yet
            } while (!Terminated && !receivedFileNameToSendEvent.WaitOne(1000));
            
            // The wait ends once the first file is queued or the scan finishes, so totalSendFiles
            // is zero here only if nothing needs sending or the scan failed.
            if (totalSendFiles > 0) {
                //Find temp files for resume
                destTempDir = Formatting.CombinePaths(destAccountDir, "Temp", "Move");
                FileInformation largestDiskFile = Storage.FileSystem.GetEntries(destTempDir, ReturnDirectories.Exclude, SearchOption.TopDirectoryOnly)
                    .MaxItem(f => f.Size);
                string resumeFromPath = null;
                long resumeFromPosition = 0;
                // Only temp files larger than MinResumeSize (default 1 MiB) are resumed; smaller
                // ones are copied again in full.
                if (largestDiskFile != null && largestDiskFile.Size > AppDotConfig.GetAppSetting("MinResumeSize", 1048576)) {
                    resumeFromPath = largestDiskFile.Name;
                    //Back off a bit to make sure the file is complete
                    resumeFromPosition = largestDiskFile.Size - RESUME_ROLLBACK_SIZE;
                }

                //Send files that need sending
                filesToSendEnumerator = filesToSendQueue.GetConsumingEnumerable().GetEnumerator();
                // Blocks on the queue until the check thread calls CompleteAdding, so copying runs
                // while the scan is still adding files.
                while (!Terminated && filesToSendEnumerator.MoveNext()) {
                    currentSendFile++;
                    // Progress text is shown per file only after the scan, when the total count is
                    // known.
                    if (completedLocalScan) {
                        // Update message but not too often
                        if (!messageUpdateGovernor.IsRunning || messageUpdateGovernor.ElapsedMilliseconds >= 500) {
                            message = GetSendingFileMessage();
                            messageUpdateGovernor.Restart();
                        }
                    }

                    FileTransferInfo fileTransferInfo = filesToSendEnumerator.Current;
                    string relativePath = fileTransferInfo.GetRelativePath();
                    string sourceFilePath = Formatting.CombinePath(root, relativePath);
                    string destTempPath = Formatting.CombinePath(destTempDir, Storage.GetTempFileName(relativePath));

                    // Copy data resume or copy whole file
                    if (resumeFromPath != null && Storage.GetTempFileName(relativePath).Equals(resumeFromPath, StringComparison.OrdinalIgnoreCase)) {
                        //Copy remainder of interrupted file
                        using (FileStream tempFile = Storage.CreateUncachedFile(destTempPath, resumeFromPosition))
                        using (FileStream origFile = Storage.ReadUncachedFile(sourceFilePath)) {
                            // Copies the source from the rollback point into a temp file positioned
                            // at the same point.
                            origFile.Position = resumeFromPosition;
                            origFile.CopyTo(tempFile, delegate(long bytesCopied, long bytesTotal) {
                                if (Terminated) {
                                    throw new OperationCanceledException();
                                }
                                // Using first position of 0 as indicator that this is a new resumed file
                                if (bytesCopied == 0) {
                                    // The first callback of a resumed copy reports zero bytes, so
                                    // the running total is rebased here.
                                    positionOffset = dataPosition;
                                }
                                dataPosition = positionOffset + bytesCopied;
                                return true;
                            });
                            tempFile.Flush();

                            // The expected end is the source length; a shorter temp file means the
                            // copy was cut off.
                            if (tempFile.Position < origFile.Length) {
                                throw new IncompleteFileException(sourceFilePath, origFile.Length, tempFile.Position);
                            }
                        }
                    } else {
                        //Copy new file
                        Storage.CopyFile(sourceFilePath, destTempPath, (bytesCopied, bytesTotal) => {
                            dataPosition = positionOffset + bytesCopied;
                            return !Terminated;
                        });
                    }

                    // Carries the completed total forward so the next file's progress adds to it.
                    positionOffset = dataPosition;

                    // Make permanent
                    string destFilePath = Formatting.CombinePath(destAccountDir, relativePath);
                    Storage.MoveFile(destTempPath, destFilePath);
                    // Keeps the source timestamp on the moved copy.
                    File.SetLastWriteTimeUtc(destFilePath, File.GetLastWriteTimeUtc(sourceFilePath));
                }

                // Check for exception inside check to send thread
                if (AmbientException != null) {
                    // A scan failure leaves the source in place and skips deletion, since the
                    // destination may be incomplete.
                    return;
                }

                // If the task was not terminated then it must be done
                if (!Terminated) {
                    LogInfo(Properties.Resources.All_files_have_been_copied);
                }
            } else {
                // Check for exception inside check to send thread
                if (AmbientException != null) {
                    return;
                }

                // If the task was not terminated then it must be done
                LogInfo(Properties.Resources.No_files_needed_to_be_sent);
            }

            activityManager.AccountLogout(this);

            // If terminated then remove the destination and return
            if (Terminated) {
                // On termination the partial destination is removed in the background and the
                // account is marked active again at the source.
                ssFactory.CreateTaskManager<ISSTaskManager>().RunTaskAsync(new Delete(destAccountDir));

                ssFactory.CreateEventManager().QueueEvent(new AccountSettingsEventArgs {
                    AccountGuid = AccountGuid, Settings = "Active=true"
                }, TimeSpan.Zero);

                return;
            }

            LogInfo(Properties.Resources.Copied_x_in_y, dataPosition.ToSizeString(),
                GetProgressTimeAndSpeed(TaskStartTime.Value, DateTime.UtcNow, dataPosition));

            //Delete this account
            using (Delete deleter = new Delete(AccountDir)) {
                // Waits briefly before deleting, after logout, so the account is no longer in use.
                Thread.Sleep(1000);
                try {
                    deleter.Execute();
                } catch (Exception ex) {
                    LogException(LogLevel.Info, Properties.Resources.Could_not_delete_account_now_a_Delete_task_will_be_queued, ex);
                }

                // If the immediate delete did not finish, a Delete task is queued instead.
                if (!deleter.IsTaskDone) {
                    var taskParams = new Dictionary<string, string> { { "DeleteReason", DeleteReason.Move.ToString() } };
                    // If the original task was for multiple accounts, don't
                    // include SIS cleanup when deleting the internal account
                    // GUID that was used for this move.
                    if (this.taskParams["AccountGuid"].Contains(","))
                        taskParams.Add("QueueCleanupSIS", "False");

                    try {
                        ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.Delete, AccountGuid, taskParams);
                    } catch (Common.Exceptions.TaskConflictException ex) {
                        // A conflicting queued task is only logged, as another task already covers
                        // the account.
                        LogException(LogLevel.Debug, "Could not queue task", ex);
                    }
                }
            }

            //Make sure account settings are re-loaded after destination moved out
            accountSettings = null;

            AccountDir = null;
            isTaskDone = true;
        }

        /// <summary>Callback for reporting stream usage for data.</summary>
        /// <remarks>Overridden to abort if the task is terminated.</remarks>
        protected override void UpdateProgress(ByteCounterStream sender) {
            if (Terminated) {
                // Ends the current stream read early so a transfer stops promptly on termination.
                sender.ReturnZeroOnNextRead = true;
                return;
            }
            base.UpdateProgress(sender);
        }

        // Gets the pre-patch hash of an existing file for the given generation
        private static byte[] GetPrePatchHashForExistingFile(string filePath, int generation) {
            // Generation 3 and above use the newer data file format.
            return generation >= 3
                ? DataFileGen3.GetPrePatchHashForExistingFile(filePath)
                : DataFileGen1.GetPrePatchHashForExistingFile(filePath);
        }

        // Thread to do check of what files should be moved to destination
        private void CheckToCopy() {
            LogInfo(Properties.Resources.Started_scan_of_local_files);

            string destDataDir = Formatting.CombinePath(destAccountDir, "Data");
            string sourceSISDataDir = Formatting.CombinePath(Path.GetDirectoryName(destAccountDir), ".Global");

            totalSendFiles = 0;
            long totalSize = 0;
            try {
                while (!Terminated && fileToCheckEnumerator.MoveNext()) {
                    FileTransferInfo fileTransferInfo = fileToCheckEnumerator.Current;

                    string relativePath = fileTransferInfo.GetRelativePath();
                    string destPath = Formatting.CombinePath(destAccountDir, relativePath);
                    string sourcePath = Formatting.CombinePath(root, relativePath);

                    FileInformation destFI = Storage.FileSystem.GetEntry(destPath);
                    if (destFI != null) {
                        //Destination exists
                        if (destPath.EndsWith("txt", StringComparison.OrdinalIgnoreCase)) {
                            AddFileToSendQueue(fileTransferInfo, ref totalSize);
                        } else if (relativePath.IndexOf('.') < 0) { //Only check meta files
                            byte[] resultHash = fileTransferInfo.PrePatchHash;
                            byte[] foundHash = GetPrePatchHashForExistingFile(destPath, generation);
                            if (!resultHash.ContentsEquals(foundHash)) {
                                //Meta file hash missing something
                                AddFileToSendQueue(fileTransferInfo, ref totalSize);
                            }
                        }
                    } else {
                        //Copy from global storage
                        string relplacePath = relativePath.Substring(5);
                        string sisPath = Formatting.CombinePath(sourceSISDataDir, relplacePath);

                        // Meta files, and accounts with SIS turned off, are always copied in full.
                        if (!fileTransferInfo.DataFile || accountSettings.SisDisabled) {
                            // Never use SIS for meta files
                            AddFileToSendQueue(fileTransferInfo, ref totalSize);
                        } else {
                            string destSISPath = Formatting.CombinePath(destDataDir, relplacePath);
                            // A failed hard link, e.g. the file is absent from the shared store,
                            // falls back to a full copy.
                            if (!Storage.FileSystem.CreateHardLink(sisPath, destSISPath)) {
                                //Need to copy file too if SIS didn't have it or can't link it
                                AddFileToSendQueue(fileTransferInfo, ref totalSize);
                            }
                        }
                    }

                    //Add to account total
                    totalAccountSize += fileTransferInfo.Size;
                    totalAccountFiles += 1;

                    // Update message but not too often
                    if (!messageUpdateGovernor.IsRunning || messageUpdateGovernor.ElapsedMilliseconds >= 500) {
                        message = Properties.Resources.Scanning_Found_x_in_y_files_so_far.FormatWith(
                            totalAccountSize.ToSizeStringTrimmed(), totalAccountFiles.QuantStr(Properties.Resources.file));
                        if (totalSendFiles > 0 && currentSendFile <= totalSendFiles) {
                            message += ". " + GetSendingFileMessage();
                        }
                        messageUpdateGovernor.Restart();
                    }
                }
                LogInfo(Properties.Resources.Completed_scan_of_x_local_files, totalAccountFiles.QuantStr(Properties.Resources.local_file));

                // Set before progress starts so the copy loop begins showing per-file progress.
                completedLocalScan = true;

                // Start progress, i.e. for the files that need to be copied
                long offset = positionOffset;
                base.StartProgress(totalSize, false);
                dataPosition = offset;
                message = GetSendingFileMessage();

                // Report distinction between account total and what was sent
                if (!accountSettings.SisDisabled && totalSendFiles < totalAccountFiles) {
                    long totalFilesSavedInSis = totalAccountFiles - totalSendFiles;
                    LogInfo(Properties.Resources.Single_Instance_Storage_has_saved_x_in_y_files_that_doesnt_need_to_be_moved,
                        (totalAccountSize - total).ToSizeStringTrimmed(), totalFilesSavedInSis.QuantStr(Properties.Resources.file),
                        totalFilesSavedInSis == 1 ? "doesn't" : "don't");
                }
            } catch (Exception e) {
                LogException(LogLevel.Error, Properties.Resources.Exception_while_scanning_local_files, e);
                // Stored for the main thread, which checks it after the queue drains.
                AmbientException = e;
            }

            // Always completes the queue and signals, even after an error, so the main thread
            // never waits forever.
            filesToSendQueue.CompleteAdding();
            receivedFileNameToSendEvent.Set();
        }

        private void AddFileToSendQueue(FileTransferInfo fileInfo, ref long totalSize) {
            filesToSendQueue.Add(fileInfo);
            totalSize += fileInfo.Size;
            ++totalSendFiles;

            // Only the first file wakes the main thread; later files arrive through the queue.
            if (totalSendFiles == 1) {
                receivedFileNameToSendEvent.Set();
            }
        }

        private string GetSendingFileMessage() {
            // Shows "file x of y" only while the current number is in range, otherwise the file
            // total.
            return 0 < currentSendFile && currentSendFile <= totalSendFiles
                ? string.Format(Properties.Resources.Sending_file_x_of_y, currentSendFile.ToString("N0"), totalSendFiles.ToString("N0"))
                : string.Format(Properties.Resources.Sending_x, totalSendFiles.QuantStr(Properties.Resources.file));
        }
    }
}
