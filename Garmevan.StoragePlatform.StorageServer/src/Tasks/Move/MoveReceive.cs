using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Renvinex.Utilities.Storage;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Move
{
    public class MoveReceive : Base
    {
        private readonly SegmentStream dataStream;
        private string tempDir;
        /// <summary>
        /// Collects the hashes of received single-instance files for export to global storage after
        /// the transfer.
        /// </summary>
        private readonly List<byte[]> filesToExport = new List<byte[]>();
        private bool isMoveTask = true;

        public MoveReceive(Stream stream)
        {
            LogContext["color"] = Globals.BaseSettings.MoveColor;
            activityType = ActivityType.MoveReceive;
            dataStream = new SegmentStream(stream.AsyncRead(), SegmentHeaderFormat.PositionAndLength);
            showProgressSpeed = true;
            ProhibitAllTasksExcept(ActivityType.MoveReceive);
        }

        /// <summary>
        /// hide till further notice. Copy request might happen after the initial data move request. not now!
        /// </summary>
        public override bool Hidden => true;

        public override string GetTaskDescription()
        {
            return isMoveTask ? base.GetTaskDescription() : Properties.Resources.CopyTask;
        }

        public override void Execute()
        {
            try
            {
                if (Terminated) throw new OperationCanceledException();

                // First segment must be a dictionary of meta data
                if (!dataStream.MoveToNextSegment())
                {
                    LogWarn("MoveReceive could not read first meta segment");
                    return;
                }
                var received = Conversion.ContentsAsString(dataStream).ToNameValueList();
                if (!received.TryGetValue(Properties.Resources.AccountGuid, out accountGuid))
                    throw new ArgumentNullException(Properties.Resources.AccountGuid,
                        Properties.Resources.Account_Guid_is_not_set_for_account_x.FormatWith(GroupAccountName));

                received.TryGetValue("AccountName", out string accountName);
                LogContext["Account"] = accountName + " - ";

                if (accountGuid.IsNullOrEmpty())
                    throw new ArgumentNullException(Properties.Resources.AccountGuid,
                        Properties.Resources.Account_Guid_is_not_set_for_account_x.FormatWith(GroupAccountName));

                // verify the copy after move request is not for something other than a COPY task
                if (received.TryGetValue("ExtraMeta", out string extraMeta) &&
                    extraMeta.Contains(Properties.Resources.CopyTask)) // copy after move
                {
                    isMoveTask = false;
                    logger = LogManager.GetLogger(Properties.Resources.CopyTask);
                    taskLogger.SetLogger(logger);
                    LogContext["Task"] = GetTaskDescription();
                    LogContext["color"] = Globals.BaseSettings.MirrorColor;
                }

                AccountGuid = accountGuid;

                // Ownership-change tasks are stopped before the account login, so they cannot hold
                // the account while data arrives.
                TaskManager.StopAllTasks(TaskKey, StorageServerTasks.ChangeOwnership);

                // Login fails while other activity holds the account. The exception names that
                // activity so the sender can report why the move was refused.
                if (!activityManager.AccountLogin(activityType, this))
                    throw new AccountLockedException(Properties.Resources.Account_x_is_locked_busy_with_y
                        .FormatWith(accountName, ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid))));

                AccountDir = ssFactory.CreateAccountManager().GetAccountDirectory(AccountGuid);

                // 150323 - Covers the problem where some account directories were moved from the concrete account directory.
                if (!Directory.Exists(AccountDir))
                {
                    string dir = received.GetValueOrDefault("StorageVolume");
                    if (!dir.IsNullOrEmpty() && SSGlobals.Settings.StorageVolumes.Contains(dir, FileSystem.GetComparer()))
                        AccountDir = Formatting.CombinePath(dir, AccountGuid);
                }

                if (Terminated) throw new OperationCanceledException();

                // If this is a data move then this property must be set to true so that the task server
                // does not allow any tasks to run on this account until this operation is complete.
                SetMoveCopyInProgress();

                tempDir = Formatting.CombinePaths(AccountDir, "Temp", "Move");

                LogInfo(Properties.Resources.Receiving_account_x_from_StorageServer_at_y,
                    accountName, received.GetValueOrDefault("ServerAddress", Globals.CallContext.RemoteAddress));
                message = string.Format(Properties.Resources.Receiving_files_from_StorageServer_at_y,
                    received.GetValueOrDefault("ServerAddress", Globals.CallContext.RemoteAddress));

                // If the account already exists and we're going to be overwriting it, track that fact.
                if (received.GetValueOrDefault("DeleteBackupDir", false))
                {
                    LogDebug("Deleting {0}", BackupDir);
                    FileSystem.DeleteDirectoryContents(BackupDir);
                }

                // Set this so that we can monitor the progress from the management server.
                StartProgress(Conversion.ToLong(received["Total"]), false, null);
                // The index is discarded before files arrive so no stale index is read while the
                // data directory is being replaced.
                DataIndex.DiscardIndex(AccountDir);
                bool moveSuccess = SaveFilesFromSegments(dataStream);
                if (!moveSuccess)
                    throw new ApplicationException("The source server has not signaled the move as complete");

                string fixIndexFilePath = Formatting.CombinePath(tempDir, "DataIndexRebuildRequired.txt");
                // The rebuild marker is acted on whether or not an index file exists. Without an
                // index, there is nothing to delete.
                if (File.Exists(fixIndexFilePath))
                {
                    string prevSmallFileFullPath = Formatting.CombinePath(DataDir, "SmallFiles.A5Files");
                    AppendSmallFileContainer(prevSmallFileFullPath);

                    // For global storage, the index is repaired by a queued integrity check.
                    // Otherwise it is deleted outright.
                    if (dataKey != null) // Only do this for global storage
                    {
                        LogInfo(Properties.Resources.Some_files_were_imported_from_Global_Storage);
                        // Run integrity check to fix DataIndex
                        try
                        {
                            TaskManager.QueueTask(StorageServerTasks.IntegrityCheck, AccountGuid,
                                new Dictionary<string, string>
                                {
                                    {"CheckPatches", "false"},
                                    {"FixErrors", "true"},
                                    {"UpdateVolumeIds", "true"},
                                    {"InitiatedBy", GetTaskDescription() + ": Some files were imported from Global Storage"},
                                });
                        }
                        catch (Exception ex)
                        {
                            // A failure to queue is only logged, so the move still counts as
                            // successful.
                            LogException(LogLevel.Warn, "Could not queue an Integrity Check with Fixes", ex);
                        }
                    }
                    else if (File.Exists(Formatting.CombinePath(DataDir, "DataIndex.dat")))
                    {
                        LogDebug("Deleting DataIndex");
                        DeleteFile(Formatting.CombinePath(DataDir, "DataIndex.dat"), true);
                    }
                    FileSystem.DeleteDirectoryContents(tempDir);
                }

                // LAST STEP: Update the settings for this account if we are receiving a Global Storage copy
                string settingsPath = Formatting.CombinePath(AccountDir, "Settings.txt");
                if (dataKey != null && File.Exists(settingsPath))
                {
                    accountSettings = AccountSettings.GetOrCreate(settingsPath, AccountGuid);

                    if (accountSettings.Generation > 2)
                    {
                        // Run the legacy check on Backups to be finalized after GS move
                        Interface.IBackupsHelper backupsHelper = ssFactory.CreateBackupsHelper();
                        backupsHelper.CheckForBackupsToFinalize(accountGuid);
                    }
                }

                QueueCalculateOnDiskFootprint();
            }
            catch (IncompleteFileException ex)
            {
                LogException(LogLevel.Debug, ex.Message, ex);
                LogWarn(Properties.Resources.File_incomplete_move_may_have_been_aborted_by_sender);
                // A rethrown IncompleteFileException lets the move be retried and resumed from the
                // partial temp files.
                throw; // this will attempt to retry the move
            }
            catch (Exception ex)
            {
                // If we're terminating, expect an exception, reset it to an OperationCanceledException.
                if (Terminated)
                    LogWarn(Properties.Resources.x_aborted, isMoveTask ? "MoveReceive" : Properties.Resources.CopyTask);
                else // We didn't expect an exception, so log an error and send it.
                    LogException(LogLevel.Error,
                        string.Format(Properties.Resources.Error_while_receiving_files_e, ex.Message), ex);
                throw;
            }
        }

        private void SetMoveCopyInProgress(bool value = true)
        {
            logger.Debug($"Setting MoveCopyInProgress in LocalSetting to {value}");
            localSettings = LocalSettings.GetOrCreate(Formatting.CombinePath(AccountDir, "LocalSettings.txt"), accountGuid);
            localSettings.MoveCopyInProgress = value;
            if (!value && !isMoveTask)
                localSettings.AccountType = "Mirror"; // flip from CopyAfterMove to expected type once the copy is done! Task server will do the rest
            SaveLocalSettings();
        }

        internal void AppendSmallFileContainer(string smallFileContainerPath)
        {
            string prevSmallFileFullPath = smallFileContainerPath + "ToAppend";
            // append small files container if it exists
            if (File.Exists(prevSmallFileFullPath))
            {
                // With no current container, the previous one is simply renamed into place.
                // Otherwise its entries are copied into the received container and it is then
                // deleted.
                if (!File.Exists(smallFileContainerPath))
                {
                    MoveFile(prevSmallFileFullPath, smallFileContainerPath);
                }
                else
                {
                    using (SmallFileContainer current = new SmallFileContainer(DataDir, FileAccess.ReadWrite))
                    using (SmallFileContainer old = new SmallFileContainer(ReadUncachedFile(prevSmallFileFullPath)))
                    {
                        old.CopyAll(current);
                    }
                    LogDebug("Appended previous small files to the small file container which was received.");
                    DeleteFile(prevSmallFileFullPath, false);
                }
            }
        }
        private static bool IsInsideDirectory(string path, string baseDir)
        {
            string basePath = Path.GetFullPath(baseDir);
            // The trailing separator stops a sibling such as "AccountX2" from matching the base
            // "AccountX" by prefix alone.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            // Paths compare case-insensitively only where the separator is a backslash, and
            // exactly elsewhere.
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return Path.GetFullPath(path).StartsWith(basePath, comparison);
        }

        private bool SaveFilesFromSegments(SegmentStream segmentStream)
        {
            Directory.CreateDirectory(AccountDir);
            //Create Data folder
            DoCreateBuckets(Formatting.CombinePath(AccountDir, "Data"), 1);

            var globalDataFolder = GlobalDataDir;
            long receivedCount = 0;
            bool done = false;
            while (segmentStream.MoveToNextSegment())
            {
                if (Terminated) throw new OperationCanceledException();

                //Get next segment as a dictionary

                var extra = Conversion.ContentsAsString(segmentStream).ToNameValueList();
                // An empty metadata dictionary ends the receive loop early. Any segments after it
                // are not read.
                if (extra.Count == 0)
                {
                    break;
                }

                //Handle special commands
                string fileName = extra["FileName"];
                // The end marker is the only thing that sets done. If the stream ends or an empty
                // segment arrives without it, Execute treats the move as not completed by the
                // sender.
                if (Comparison.SameText(fileName, "LastFileToken"))
                {
                    LogDebug("LastFileToken received");
                    // Clearing the in-progress flag here, before the loop ends, is what lets the
                    // task server schedule work on this account again.
                    SetMoveCopyInProgress(false);
                    done = true;
                    continue;
                }

                if (Comparison.SameText(fileName, "Heartbeat"))
                {
                    LogTrace("Heartbeat received");
                    continue;
                }

                receivedCount++;

                this.LogTrace("Receiving {0}", fileName);

                //Setup file names
                string tempFullPath = Formatting.CombinePath(tempDir, Storage.GetTempFileName(fileName));
                string fullPath = Formatting.CombinePath(AccountDir, fileName);
                // Both the final path and the temp path are built from a name sent by the source
                // server. Any name that resolves outside the account or temp directory, for
                // example through "..", is rejected before anything is written.
                if (!IsInsideDirectory(fullPath, AccountDir) || !IsInsideDirectory(tempFullPath, tempDir))
                    throw new IOException($"Invalid file name {fileName}");

                long seekTo = 0;
                if (extra.TryGetValue("ResumeAt", out string str))
                {
                    seekTo = Conversion.ToLong(str, 0);
                    LogInfo("Resuming {0} at position {1}", fileName, seekTo);
                }

                //Get next segment as stream
                if (!segmentStream.MoveToNextSegment())
                {
                    throw new IncompleteFileException(fullPath);
                }//Will throw exception if segment (file) is incomplete and expected size is unknown

                long localPosition;
                using (var tempFile = Renvinex.Utilities.Storage.CreateUncachedFile(tempFullPath, seekTo))
                {
                    // If the existing temp file cannot be positioned at the requested offset,
                    // resuming would corrupt the file, so the file is refused.
                    if (tempFile.Position != seekTo)
                        throw new IOException($"Unable to resume {fileName} at position {seekTo}");

                    // The segment carries only the bytes after the resume point. Resuming at 4,096
                    // with a 1,000-byte segment gives an expected length of 5,096.
                    long expectedLength = seekTo + segmentStream.Length;
                    tempFile.SetLength(expectedLength); // set the correct length

                    segmentStream.CopyTo(tempFile, segmentStream.Length, (bytesCopied, bytesTotal) =>
                    {
                        if (Terminated) throw new OperationCanceledException();
                        // The first progress callback of each file (bytesCopied 0) snapshots the
                        // running total, so dataPosition keeps growing across files. With 5,000
                        // bytes received earlier and 1,200 copied of this file, it reports 6,200.
                        if (bytesCopied == 0) positionOffset = dataPosition;
                        dataPosition = positionOffset + bytesCopied;
                        return true;
                    });
                    //has to be done here to ensure both cancel and abort happen before "throws" is hit
                    if (Terminated) throw new OperationCanceledException();

                    localPosition = tempFile.Position;
                    // A short copy means the sender stopped mid-file. The partial temp file is
                    // left in place so a later resume can pick it up at its current length instead
                    // of starting over.
                    if (localPosition < expectedLength)
                    {
                        // The file will be left lying around and (hopefully) moved over during the next sync
                        throw new IncompleteFileException(fullPath, expectedLength, localPosition);
                    }
                }

                //If we haven't been cancelled, ready to a place the file in its final position
                MoveFile(tempFullPath, fullPath);
                // Only files marked as single-instance storage are collected, and only when a
                // global data folder exists. Their hashes are exported once after all files have
                // arrived.
                if (globalDataFolder != null && extra.ContainsKey("SISFile"))
                {
                    byte[] hash = Storage.GetHashFromBucketFileName(fileName, true);
                    filesToExport.Add(hash);
                }

                //Set the write time on the file to what it used to be, if possible
                long lastWriteTimeUtcAsInt64 = extra.GetValueOrDefault("LastWriteTime", -1L);
                // -1 means the sender gave no timestamp. The value is a DateTime binary form, not
                // ticks.
                if (lastWriteTimeUtcAsInt64 != -1)
                    File.SetLastWriteTimeUtc(fullPath, DateTime.FromBinary(lastWriteTimeUtcAsInt64));
            }
            //Remove Cache Info
            SSManager.Instance.LocalSettingsCache?.Remove(accountGuid);
            SSManager.Instance.AccountSettingsCache?.Remove(accountGuid);
            LogInfo(Properties.Resources.Received_x_y_in_z,
                dataPosition.ToSizeString(),
                Formatting.QuantStr(receivedCount, Properties.Resources.file),
                GetProgressTimeAndSpeed(TaskStartTime.Value, DateTime.UtcNow, dataPosition));

            QueueExportToGlobal(filesToExport);
            return done;
        }
    }
}
