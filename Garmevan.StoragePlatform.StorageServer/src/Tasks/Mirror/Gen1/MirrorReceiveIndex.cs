/*
 * Receives the backup index files that another StorageServer mirrors for an account and puts them
 * in the account's backup directory. After a first metadata segment naming the account, each file
 * arrives as a metadata segment with its name and resume offset, then a data segment. The data
 * segment is staged under Temp\Mirror\Backups and checked for length. It is then moved into
 * BackupDir, renamed so the data index importer picks it up when a data index exists. With a data
 * index, an import is queued; without one, DataIndexPending is set so a later data receive can
 * clear it.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;

using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Garmevan.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen1
{
    public class MirrorReceiveIndex : Base
    {
        /// <summary>
        /// Not readonly, so Dispose can release it and set it to null.
        /// </summary>
        private SegmentStream _dataStream;
        private string _receivePath;

        public MirrorReceiveIndex(Stream stream)
        {
            this.Logger = NLog.LogManager.GetLogger("MirrorReceive");
            this.LogContext["color"] = BaseSettings.MirrorColor;
            this.activityType = ActivityType.MirrorReceive;
            
            // Same two-layer reading as the data receiver: an outer pass-through reader feeds a
            // byte counter for progress, and the inner reader splits the payload into segments.
            _dataStream = new SegmentStream(stream, SegmentHeaderFormat.LengthOnly, true)
            {
                PassthroughSegments = true,
                EndPassthroughOnEmptySegment = true,
            };
            
            var netStream = new ByteCounterStream(_dataStream.AsyncRead(), false)
            {
                OnProgress = UpdateProgress,
            };
            
            _dataStream = new SegmentStream(netStream, SegmentHeaderFormat.LengthOnly, false);
            this.showProgressSpeed = true;
            // Besides the tasks the data receiver excludes, this also excludes synthetic backups
            // and backup roll-ups while index files are being replaced.
            this.ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheckFix);
            this.ProhibitedConcurrentTasks.Add(ActivityType.ForceMirrorMasterBackup);
            this.ProhibitedConcurrentTasks.Add(ActivityType.Jalrovikification);
            this.ProhibitedConcurrentTasks.Add(ActivityType.GenericSyntheticBackup);
            this.ProhibitedConcurrentTasks.Add(ActivityType.BackupRollUp);
            this.ProhibitedConcurrentTasks.Add(ActivityType.ForceMirrorIndexUploadAndImport);
            this.ProhibitedConcurrentTasks.Add(ActivityType.Mirror);
        }

        protected override void UpdateProgress(ByteCounterStream sender)
        {
            dataPosition = sender.BytesRead;
        }

        /// <summary>
        /// Prefix check on full paths without regard to case; the trailing separator stops a
        /// sibling directory with a longer name from matching.
        /// </summary>
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public override void Execute()
        {
            LogDebug("MirrorReceiveIndex started");
            
            if (!_dataStream.MoveToNextSegment())
            {
                throw new Exception("Segment stream is empty");
            }
            
            // The first segment's keys are matched without regard to case and must include
            // AccountGuid.
            var metadata = _dataStream.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);
            
            if (!metadata.ContainsKey("AccountGuid"))
            {
                throw new Exception("No AccountGuid passed in meta stream");
            }

            if (!Initialise(metadata["AccountGuid"]))
            {
                LogInfo(Resources.Could_not_Initialise_account_x_being_mirrored_from_StorageServer_y, AccountGuid, CallContext.RemoteAddress);
                throw new Exception(Resources.Could_not_Initialise_account_on_mirror_server);
            }

            AccountGuid = metadata["AccountGuid"];
            AccountDir = ssFactory.CreateAccountManager().GetAccountDirectory(AccountGuid);
            StartProgress(metadata.GetValueOrDefault("Total", -1L));

            LogDebug(Resources.Account_x_being_mirrored_from_StorageServer_y, AccountGuid, CallContext.RemoteAddress);
            message = Resources.Receiving_index_files;

            // Unlike the data receiver, this task only takes the account login; it does not
            // register with the mirror manager.
            if (!activityManager.AccountLogin(activityType, this))
            {
                throw new AccountLockedException((Resources.Account_x_is_locked_busy_with_y).FormatWith(AccountGuid, ActivityTypesToString(activityManager.GetAccountActivity(AccountGuid))), null);
            }

            try
            {
                // Both the staging and destination directories are created up front, so the moves
                // below have a target.
                _receivePath = Formatting.CombinePaths(AccountDir, "Temp", "Mirror", "Backups");
                Directory.CreateDirectory(_receivePath);
                var writeDir = BackupDir;
                Directory.CreateDirectory(writeDir);

                DataIndex dataIndex = null;

                // A data index is opened only when a dataKey exists and DataIndex.dat is already
                // on disk.
                if (dataKey != null && File.Exists(Formatting.CombinePaths(AccountDir, "Data", "DataIndex.dat")))
                {
                    dataIndex = GetDataIndex("MirrorReceiveIndex");
                }

                // With no index, the pending flag is saved straight away, before any file arrives.
                if (dataIndex == null && this.LocalSettings != null)
                {
                    this.LocalSettings.DataIndexPending = true;
                    this.SaveLocalSettings();
                }

                try
                {
                    // Each file is a metadata segment followed by a data segment; an empty
                    // metadata segment or a missing data segment ends the loop.
                    while (_dataStream.MoveToNextSegment())
                    {
                        metadata = _dataStream.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);

                        if (metadata.Count == 0)
                        {
                            break;
                        }

                        var index = metadata["FileName"];
                        var filePath = Formatting.CombinePath(_receivePath, index);

                        if (!_dataStream.MoveToNextSegment())
                        {
                            break;
                        }

                        // The name must resolve inside both the staging path and BackupDir;
                        // otherwise it is logged and skipped.
                        if (!IsWithinDirectory(_receivePath, filePath) || !IsWithinDirectory(writeDir, Formatting.CombinePath(writeDir, index)))
                        {
                            LogWarn("Invalid mirror index file name: {0}", index);
                            continue;
                        }

                        LogTrace("Receiving mirror index {0}", index);

                        var resumeAt = metadata.GetValueOrDefault("ResumeAt", 0L);

                        // The staging file is opened at resumeAt, and the whole data segment is
                        // appended to it.
                        using (var fileStream = Storage.CreateFile(filePath, resumeAt))
                        {
                            var oldPos = dataPosition;

                            _dataStream.CopyTo(fileStream, _dataStream.Length, (bytesCopiedSoFar, bytesTotal) =>
                            {
                                dataPosition = oldPos + bytesCopiedSoFar;
                                return true;
                            });
                            
                            var expectedPosition = resumeAt + _dataStream.Length;

                            // E.g. resumeAt 2048 with a 1024-byte segment must end at 3072; if
                            // shorter, the exception ends the task, and the staging directory is
                            // not cleared.
                            if (fileStream.Position < expectedPosition)
                            {
                                LogWarn("Mirror was aborted by StorageServer");
                                throw new IncompleteFileException(filePath, expectedPosition, fileStream.Position);
                            }
                        }

                        // At this point we're guaranteed the file has been completely received

                        var finalPath = Formatting.CombinePath(writeDir, index);
                        var extension = Path.GetExtension(index);

                        // .filter files and all files without an index keep their names. With an
                        // index, a.index becomes a.index.ToAdd, a.index.Added becomes
                        // a.index.ToAdd again, and others keep their names. The switch compares
                        // case-sensitively, unlike the .filter and .txt checks.
                        if (extension.SameText(".filter"))
                        {
                            Storage.MoveFile(filePath, finalPath);
                        }
                        else if (dataIndex == null)
                        {
                            Storage.MoveFile(filePath, finalPath);
                        }
                        else
                        {
                            switch (extension)
                            {
                                case ".index":
                                    Storage.MoveFile(filePath, finalPath + ".ToAdd");
                                    break;
                                case ".ToAdd":
                                    Storage.MoveFile(filePath, finalPath);
                                    break;
                                case ".Added":
                                    Storage.MoveFile(filePath, Path.ChangeExtension(finalPath, ".ToAdd"));
                                    break;
                                default:
                                    Storage.MoveFile(filePath, finalPath);
                                    break;
                            }
                        }

                        // For a .txt file with an index, the roll-up flag of the BackupInfo for
                        // its folder is cleared.
                        if (dataIndex != null && extension.SameText(".txt"))
                        {
                            var backupInfo = new BackupInfo(Formatting.GetParentDir(finalPath));

                            if (backupInfo.IsRollup)
                            {
                                backupInfo.IsRollup = false;
                            }
                        }
                    }

                    if (dataIndex != null)
                    {
                        FillEventStats(dataIndex);
                    }

                    // The import of the staged .ToAdd files is queued only when a data index was
                    // opened.
                    if (dataKey != null && dataIndex != null)
                    {
                        LogDebug("Queue ImportIndexFiles");
                        ssFactory.CreateMirrorManager().QueueImportIndexFiles(accountGuid);
                    }
                }
                finally
                {
                    dataIndex?.Dispose();
                }

                // Staging is cleared only after every file was received; a failure skips this.
                Storage.FileSystem.DeleteDirectoryContents(_receivePath);

                // Marks that a roll-up check is needed, and suppresses the done message for this
                // task.
                SSGlobals.IsRollupCheckRequired = true;
                SkipDoneMessage = true;
            }
            finally
            {
                activityManager.AccountLogout(this);
            }
        }

        /// <summary>
        /// Releases the inner segment reader once and nulls it, so a second Dispose skips it.
        /// </summary>
        public override void Dispose()
        {
            if (_dataStream != null)
            {
                _dataStream.Dispose();
                _dataStream = null;
            }

            base.Dispose();
        }
    }
}
