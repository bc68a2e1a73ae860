/*
 * Receives the data files of a generation 1 account that another StorageServer mirrors to this
 * one, and writes them into the account's data directory and data index. The incoming stream is
 * split into segments: a first metadata segment names the account, then each file arrives as an
 * encoded metadata segment followed by a data segment. Small files go into the index's small-file
 * container; larger ones are staged under Temp\Mirror\Data and then moved into place. Files the
 * sender reports missing are collected and later removed from the data index and the client
 * indexes. After the loop the task writes a 202 response straight to the network stream, saves the
 * index and queues follow-up tasks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Exceptions;
using static Garmevan.StoragePlatform.Common.Globals;
using Garmevan.StoragePlatform.Common.Web;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Garmevan.StoragePlatform.StorageServer.Properties;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen1
{
    public class MirrorReceiveData : Base
    {
        /// <summary>
        /// Inner segment reader over the decoded payload; every segment read in Execute goes
        /// through this instance, not the one first built in the constructor.
        /// </summary>
        private readonly SegmentStream _dataStream;
        /// <summary>
        /// Raw request stream, used only at the end to write the response headers outside the
        /// segment layers.
        /// </summary>
        private readonly Stream _networkStream;
        /// <summary>
        /// Set by a failed move or a caught exception; when true, the .Added rename and the
        /// temp-directory cleanup after the response are skipped.
        /// </summary>
        private bool _errorsFound;
        private string _receiveDir;
        /// <summary>
        /// Set when AddToLegacyHashMap reports a change, so the legacy hash map is saved once after
        /// the loop rather than per file.
        /// </summary>
        private bool _saveLegacyHashMap;

        public MirrorReceiveData(Stream stream)
        {
            this.Logger = NLog.LogManager.GetLogger("MirrorReceive");
            this.LogContext["color"] = BaseSettings.MirrorColor;
            this.activityType = ActivityType.MirrorReceive;
            _networkStream = stream;
            
            // The outer reader passes the raw segments through and stops passing through at the
            // first empty segment.
            _dataStream = new SegmentStream(stream, SegmentHeaderFormat.LengthOnly, true)
            {
                PassthroughSegments = true,
                EndPassthroughOnEmptySegment = true,
            };
            
            // Counts the bytes that come out of the outer reader and reports them to
            // UpdateProgress, which drives the progress position.
            var netStream = new ByteCounterStream(_dataStream.AsyncRead(), false)
            {
                OnProgress = UpdateProgress,
            };
            
            // A second segment reader over the counted stream replaces the first in _dataStream;
            // this is the layer Execute reads from.
            _dataStream = new SegmentStream(netStream, SegmentHeaderFormat.LengthOnly, false);
            this.showProgressSpeed = true;
            // These activities may not run on the account while a mirror receive is in progress.
            this.ProhibitedConcurrentTasks.Add(ActivityType.IntegrityCheckFix);
            this.ProhibitedConcurrentTasks.Add(ActivityType.ForceMirrorMasterBackup);
            this.ProhibitedConcurrentTasks.Add(ActivityType.Jalrovikification);
            this.ProhibitedConcurrentTasks.Add(ActivityType.DataIndexExport);
            this.ProhibitedConcurrentTasks.Add(ActivityType.ForceMirrorIndexUploadAndImport);
            this.ProhibitedConcurrentTasks.Add(ActivityType.Mirror);
        }

        /// <summary>Brings a received entry in line with its file on disk, by the account generation's data file format.</summary>
        protected virtual void SyncWithFileOnDisk(DataIndex dataIndex, InstanceEntry entry, string globalLocation) =>
            dataIndex.SyncEntryAndFileGen1(entry, CancellationTokenSource.Token, globalLocation);

        /// <summary>
        /// Called by the ByteCounterStream while data is read; the file-copy callback in Execute
        /// also writes dataPosition, offset from the value captured before each copy.
        /// </summary>
        protected override void UpdateProgress(ByteCounterStream sender)
        {
            dataPosition = sender.BytesRead;
        }

        /// <summary>
        /// Resolves both paths to full form and checks prefix containment without regard to case.
        /// The trailing separator keeps a sibling such as C:\Data2\x from matching base C:\Data. An
        /// empty base resolves to the current directory.
        /// </summary>
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public override void Execute()
        {
            try
            {
                this.LogDebug("MirrorReceiveData started for generation 1 account");

                // The first segment must be the session metadata; without it nothing can be
                // identified.
                if (!_dataStream.MoveToNextSegment())
                {
                    throw new Exception("Segment stream is empty");
                }

                // Session keys are matched without regard to case; AccountGuid is required, while
                // Meta and Total are optional.
                var metadata = _dataStream.ContentsAsString().ToNameValueList(StringComparer.OrdinalIgnoreCase);

                if (!metadata.TryGetValue("AccountGuid", out accountGuid))
                {
                    throw new Exception(Resources.No_AccountGuid_passed_in_meta_stream);
                }

                var remoteAddress = CallContext.RemoteAddress;

                if (!Initialise(accountGuid))
                {
                    LogInfo(Resources.Could_not_Initialize_account_x_being_mirrored_from_StorageServer_y, AccountGuid, remoteAddress);
                    throw new Exception(Resources.Could_not_Initialize_account_on_mirror_server);
                }

                // Running Mirror tasks for this account are stopped before the account is claimed.
                this.activityManager.StopTasks(ActivityType.Mirror, accountGuid, false);

                var mirrorManager = this.ssFactory.CreateMirrorManager();

                // The receive is refused if the mirror manager already tracks a mirror task for
                // the account or the account login fails.
                if (mirrorManager.MirrorTaskBusy(accountGuid) || !this.activityManager.AccountLogin(this.activityType, this))
                {
                    throw new AccountLockedException((Resources.Account_x_is_locked_busy_with_y).FormatWith(this.AccountGuid, this.ActivityTypesToString(this.activityManager.GetAccountActivity(this.AccountGuid))), null);
                }

                // MirrorTaskStarted is paired with MirrorTaskCompleted in the finally below; the
                // try begins right after it, so a started task is marked complete even when an
                // exception is thrown.
                mirrorManager.MirrorTaskStarted(accountGuid, taskID);
                // Single-byte key for decoding each per-file metadata segment; 0 when the session
                // sends no Meta value.
                var metaKey = (byte)metadata.GetValueOrDefault("Meta", 0);
                DataIndex dataIndex = null;

                try
                {
                    var accountManager = ssFactory.CreateAccountManager();
                    AccountDir = accountManager.GetAccountDirectory(AccountGuid);
                    _receiveDir = Formatting.CombinePaths(AccountDir, "Temp", "Mirror", "Data");
                    message = String.Format(Resources.Receiving_files_from_StorageServer_at_x, remoteAddress);
                    // Total is -1 when the sender gives none; per-file metadata can replace it
                    // later.
                    StartProgress(metadata.GetValueOrDefault("Total", -1L));

                    var progressMessage = Resources.Receiving_x_from_StorageServer_at_y;
                    LogDebug(progressMessage, (total > 0 ? total.ToSizeStringTrimmed() : "files"), remoteAddress);

                    // Without a dataKey no data index is opened: files are still written to disk,
                    // but every index update, legacy mapping and reference removal below is
                    // skipped.
                    if (dataKey != null)
                    {
                        dataIndex = GetDataIndex("MirrorReceiveData");
                    }

                    LogDebug("Have data index = " + (dataIndex != null));

                    // Thumbprints of files the sender lacks or the index doesn't know; after the
                    // loop they are removed from the data index and filtered out of the client
                    // indexes.
                    var filesToRemove = new List<Thumbprint>();
                    var globalLocation = GlobalDataDir;
                    // Reused for every file and grown by Array.Resize when a small file's segment
                    // is larger than SmallFileThreshold.
                    var buffer = new byte[SmallFileThreshold];
                    _errorsFound = false;

                    try
                    {
                        // Each pass reads one metadata segment, then usually one data segment;
                        // Terminated stops the loop between files.
                        while (!Terminated && _dataStream.MoveToNextSegment())
                        {
                            InstanceEntry entry = null;
                            
                            // The whole metadata segment is read, decoded with the session's Meta
                            // key, then parsed as UTF-8 name/value lines.
                            var metaBytes = _dataStream
                                .ReadBytes((int)_dataStream.Length)
                                .CryptXor(metaKey);
                            
                            var metaString = metaBytes.FromUtf8();
                            
                            if (Logger.IsTraceEnabled)
                            {
                                this.LogTrace("Metadata: {0}", metaString.Replace(Environment.NewLine, ","));
                            }

                            metadata = metaString.ToNameValueList();

                            // A Total sent mid-stream replaces the expected size, and the progress
                            // message is rebuilt from it.
                            if (metadata.TryGetValue("Total", out var totalString))
                            {
                                total = Conversion.ToLong(totalString, total);
                                message = progressMessage.FormatWith(total.ToSizeStringTrimmed(), remoteAddress);
                                LogDebug(message);
                            }

                            var originThumb = Thumbprint.Empty;

                            if (metadata.TryGetValue("Thumbprint", out var thumbprint))
                            {
                                originThumb = Conversion.FromBase64(thumbprint);
                            }

                            // A FileNotFound record has no data segment, so continue moves
                            // straight to the next metadata segment. The missing file's index size
                            // is subtracted from total so progress still adds up; a record with no
                            // thumbprint is ignored.
                            if (metadata.ContainsKey("FileNotFound"))
                            {
                                if (!originThumb.IsEmpty)
                                {
                                    this.LogTrace("File missing on SS: {0}", originThumb);
                                    filesToRemove.Add(originThumb);

                                    if (dataIndex != null)
                                    {
                                        entry = dataIndex.GetEntry(originThumb);

                                        if (entry != null)
                                        {
                                            total -= entry.LocalSize;
                                        }
                                    }
                                }

                                continue;
                            }

                            // If we get here, normal file stuff

                            if (metadata.Count == 0 || !_dataStream.MoveToNextSegment())
                            {
                                // An empty metadata segment, or a metadata segment with no data
                                // segment after it, ends the transfer.
                                LogDebug("No more files");
                                break;
                            }

                            // A thumbprint with a usable hash gives a bucket file name; otherwise
                            // the FileName metadata is used, and a file with neither is skipped.
                            var hash = originThumb.GetHashForFileNameOrDefault();
                            var fileName = hash != null 
                                ? Storage.GetBucketFileName(hash) 
                                : metadata.GetValueOrDefault("FileName");

                            if (fileName == null)
                            {
                                LogDebug("Unknown file name");
                                continue;
                            }

                            // Names that resolve outside DataDir, for example ones climbing with
                            // "..", are logged and skipped.
                            if (!IsWithinDirectory(DataDir, Formatting.CombinePath(DataDir, fileName)))
                            {
                                LogDebug("Invalid file name: {0}", fileName);
                                continue;
                            }

                            // Bytes left in the data segment; this is the stored length, which can
                            // differ from the file's logical DataLength.
                            var fileSegmentLength = _dataStream.Length - _dataStream.Position;

                            // A zero-length data segment is handled like FileNotFound when a
                            // thumbprint is present; without one it only means the sender failed
                            // on that file.
                            if (fileSegmentLength == 0)
                            {
                                if (!originThumb.IsEmpty)
                                {
                                    this.LogTrace("File missing on SS: {0}", originThumb);
                                    filesToRemove.Add(originThumb);

                                    if (dataIndex != null)
                                    {
                                        entry = dataIndex.GetEntry(originThumb);

                                        if (entry != null)
                                        {
                                            total -= entry.LocalSize;
                                        }
                                    }
                                }
                                else
                                {
                                    LogTrace("Empty file segment: StorageServer encountered an error");
                                }
                                continue;
                            }

                            // DataLength falls back to the segment length; for non-legacy,
                            // non-resumed files it is overwritten from the header below.
                            var dataLength = metadata.GetValueOrDefault("DataLength", fileSegmentLength);
                            uint crc32 = 0;

                            // Only files with a hash can be small. A small file is buffered whole;
                            // otherwise the first 66 bytes are buffered for a non-legacy
                            // thumbprint and none for a legacy one. E.g. a 200-byte segment under
                            // the threshold buffers 200 bytes.
                            var isSmall = dataLength <= SmallFileThreshold && hash != null;
                            var bytesBuffered = isSmall 
                                ? (int)fileSegmentLength 
                                : originThumb.IsLegacyFormat 
                                    ? 0
                                    : 66;

                            if (buffer.Length < bytesBuffered)
                            {
                                Array.Resize(ref buffer, bytesBuffered);
                            }

                            // ReadGreedy can return fewer bytes than asked when the segment ends,
                            // so the actual count replaces bytesBuffered before it is written or
                            // parsed.
                            bytesBuffered = _dataStream.ReadGreedy(buffer, 0, bytesBuffered);
                            AdvancePositionThreadSafe(bytesBuffered);

                            var isFullFile = false;
                            var prePatchThumb = Thumbprint.Empty;
                            byte[] prePatchBytes = null;
                            var resumeAt = metadata.GetValueOrDefault("ResumeAt", 0L);

                            // Keeps the sender's thumbprint, because originThumb may be replaced
                            // by the MD5Thumbprint lookup below.
                            var fileOriginThumb = originThumb;

                            // For a fresh non-legacy transfer the header comes from the buffer:
                            // data length at offset 9, CRC at 17, pre-patch hash length at 24 and
                            // the hash from 25. A length of 0 marks a full file. Resumed and
                            // legacy files take their pre-patch info from metadata instead.
                            if (!originThumb.IsLegacyFormat && resumeAt == 0)
                            {
                                dataLength = ByteOrderConverter.ToInt64(buffer, 9);
                                crc32 = ByteOrderConverter.ToUInt32(buffer, 17);
                                var patchHashLength = buffer[24];
                                isFullFile = patchHashLength == 0;

                                if (!isFullFile)
                                {
                                    prePatchBytes = buffer.Range(25, patchHashLength);
                                }
                            }
                            else if (metadata.TryGetValue("PrePatch", out var prePatch))
                            {
                                // An empty PrePatch value marks a full file; otherwise it is a
                                // base64 thumbprint whose file-name hash is compared against the
                                // entry's later.
                                if (Formatting.IsNullOrEmpty(prePatch))
                                {
                                    isFullFile = true;
                                }
                                else
                                {
                                    prePatchThumb = Conversion.FromBase64(prePatch);
                                    prePatchBytes = prePatchThumb.GetHashForFileName();
                                }
                            }
                            else
                            {
                                // With no pre-patch info, isFullFile stays false and prePatchBytes
                                // stays null, so the pre-patch check after the write runs for this
                                // entry.
                                this.LogTrace("No pre-patch info is available for legacy file {0}", originThumb);
                            }

                            LogTrace("Receiving {0} byte file, isSmall = {1}, isFull = {2}, buffered = {3}, dataLength = {4}, name = {5}", fileSegmentLength, isSmall, isFullFile, bytesBuffered, dataLength, fileName);

                            // Small files are stored in the index's small-file container rather
                            // than as separate files. This needs a data index, so without one a
                            // small file takes the file path below.
                            if (dataIndex != null && isSmall)
                            {
                                entry = dataIndex.GetEntry(originThumb);

                                // If the sender's thumbprint is unknown or already marked present,
                                // the entry is looked up by MD5Thumbprint, and on a hit the two
                                // thumbprints are linked in the legacy hash map.
                                if (entry == null || entry.PresentOnDisk == true)
                                {
                                    if (metadata.TryGetValue("MD5Thumbprint", out thumbprint))
                                    {
                                        originThumb = Conversion.FromBase64(thumbprint);
                                        entry = dataIndex.GetEntry(originThumb);

                                        if (entry != null && dataIndex.AddToLegacyHashMap(originThumb, fileOriginThumb))
                                        {
                                            _saveLegacyHashMap = true;
                                        }
                                    }
                                }

                                if (entry != null)
                                {
                                    // The file's buffered bytes are appended to the container, and
                                    // the returned volume id is recorded on the entry.
                                    entry.VolumeId = dataIndex.SmallFileContainer.AppendSmallFile(new MemoryStream(buffer, 0, bytesBuffered, false, true), hash);
                                    entry.IsSmallFile = true;

                                    // A CRC of 0 means no header was parsed, so the entry's
                                    // existing CRC is kept.
                                    if (crc32 != 0)
                                    {
                                        entry.LocalCrc = crc32;
                                    }

                                    dataIndex.ChangeLocalSize(entry, dataLength);
                                    entry.PresentOnDisk = true;
                                    dataIndex.IsDirty = true;

                                    // A full file no longer depends on a pre-patch base, so that
                                    // reference is dropped.
                                    if (isFullFile)
                                    {
                                        dataIndex.RemovePrePatchReference(entry);
                                    }
                                }
                                else
                                {
                                    LogDebug("Entry not found in data index: {0}", originThumb);
                                    filesToRemove.Add(originThumb);
                                }
                            }
                            else
                            {
                                // Larger files are written to a temp name under Temp\Mirror\Data
                                // and then moved over the data file, so DataDir only ever receives
                                // a complete file.
                                var filePath = Formatting.CombinePath(DataDir, fileName);
                                var tempFilePath = Formatting.CombinePath(_receiveDir, Storage.GetTempFileName(fileName));

                                // The temp file is opened at resumeAt; the buffered header bytes
                                // go first, then the rest of the segment is copied.
                                using (var fileStream = Storage.CreateUncachedFile(tempFilePath, resumeAt, 0))
                                {
                                    fileStream.Write(buffer, 0, bytesBuffered);
                                    // Progress during the copy is the position before the copy
                                    // plus the bytes copied so far.
                                    positionOffset = dataPosition;

                                    _dataStream.CopyTo(fileStream, fileSegmentLength - bytesBuffered, (copied, total) =>
                                    {
                                        dataPosition = positionOffset + copied;
                                        return true;
                                    });

                                    fileStream.Flush();
                                    // E.g. resumeAt 1000 with a 500-byte segment must end at 1500;
                                    // a shorter file throws IncompleteFileException, which ends
                                    // the whole loop.
                                    var expectedPosition = resumeAt + fileSegmentLength;

                                    if (fileStream.Position < expectedPosition)
                                    {
                                        throw new IncompleteFileException(tempFilePath, expectedPosition, fileStream.Position);
                                    }
                                }

                                // A failed move is logged and flagged, and the index is left
                                // untouched for this file.
                                try
                                {
                                    Storage.MoveFile(tempFilePath, filePath);
                                }
                                catch (IOException ex)
                                {
                                    LogWarn(ex.Message + ": " + fileName);
                                    _errorsFound = true;
                                    continue;
                                }

                                // A thumbprint with no value means the file is written but no
                                // index entry is updated.
                                if (originThumb.Value != null && dataIndex != null)
                                {
                                    entry = dataIndex.GetEntry(originThumb);

                                    if (entry == null || entry.PresentOnDisk == true)
                                    {
                                        if (metadata.TryGetValue("MD5Thumbprint", out thumbprint))
                                        {
                                            originThumb = Conversion.FromBase64(thumbprint);
                                            entry = dataIndex.GetEntry(originThumb);

                                            if (entry != null && dataIndex.AddToLegacyHashMap(originThumb, fileOriginThumb))
                                            {
                                                _saveLegacyHashMap = true;
                                            }
                                        }
                                    }

                                    if (entry != null)
                                    {
                                        // On a resumed transfer no header was parsed, so the
                                        // entry's CRC and size are left as they were.
                                        if (resumeAt == 0)
                                        {
                                            if (crc32 != 0)
                                            {
                                                entry.LocalCrc = crc32;
                                            }
                                            dataIndex.ChangeLocalSize(entry, dataLength);
                                        }
                                        
                                        entry.PresentOnDisk = true;

                                        if (isFullFile)
                                        {
                                            dataIndex.RemovePrePatchReference(entry);

                                            // Full files are also hard-linked into the global data
                                            // directory when one is configured.
                                            if (globalLocation != null)
                                            {
                                                Storage.FileSystem.CreateHardLink(filePath, Formatting.CombinePath(globalLocation, fileName));
                                            }
                                        }

                                        dataIndex.IsDirty = true;
                                    }
                                    else
                                    {
                                        LogDebug("Entry not found in data index: {0}", originThumb);
                                        filesToRemove.Add(originThumb);
                                    }
                                }
                            }

                            // When either thumbprint is legacy and they differ, the index entry is
                            // renamed to the thumbprint the sender used for the file.
                            if (entry != null && entry.Thumbprint != fileOriginThumb)
                            {
                                if (fileOriginThumb.IsLegacyFormat || entry.Thumbprint.IsLegacyFormat)
                                {
                                    this.LogTrace("Changing requested thumbprint {0} to match file thumbprint {1}", entry.Thumbprint, fileOriginThumb);
                                    dataIndex.ChangeThumbprint(ref entry, fileOriginThumb);
                                }
                            }

                            // For a patch file, the entry's recorded base must match the pre-patch
                            // hash that was received; on a match nothing more is needed.
                            if (entry != null && !isFullFile)
                            {
                                if (entry.IsPatch)
                                {
                                    if (entry.PrePatchThumbprint.GetHashForFileName().ContentsEquals(prePatchBytes))
                                    {
                                        continue;
                                    }
                                }

                                LogDebug("Pre-patch mismatch for file {0}", entry);

                                // For legacy files the mismatch is recorded rather than repaired:
                                // a missing base gets an entry marked absent from disk, sized by
                                // PrePatchSize (0 if not sent), and the patch is repointed to it.
                                if (originThumb.IsLegacyFormat)
                                {
                                    if (!prePatchThumb.IsEmpty)
                                    {
                                        if (dataIndex.GetEntry(prePatchThumb) == null)
                                        {
                                            var patchSize = metadata.GetValueOrDefault("PrePatchSize", 0L);
                                            dataIndex.AddReference(prePatchThumb, 1, 1, patchSize, 0, Thumbprint.Empty).PresentOnDisk = false;
                                        }

                                        dataIndex.ChangePrePatchReference(entry, prePatchThumb);
                                    }
                                    
                                    continue;
                                }

                                // Non-legacy mismatches are reconciled against the file on disk; a
                                // failure is logged at Debug and swallowed so one file can't end
                                // the transfer.
                                try
                                {
                                    SyncWithFileOnDisk(dataIndex, entry, globalLocation);
                                }
                                catch (Exception ex)
                                {
                                    LogException(NLog.LogLevel.Debug, "Exception while synchronising data index with file: " + ex.Message, ex);
                                }
                            }
                        }

                        // Once the loop ends, the legacy map is saved, unknown references are
                        // removed, the temp directory is deleted and, off the home server, pending
                        // partial backups are queued for purging.
                        if (dataIndex != null && _saveLegacyHashMap)
                        {
                            dataIndex.SaveLegacyHashMap();
                        }

                        if (filesToRemove.Count > 0 && dataIndex != null)
                        {
                            dataIndex.RemoveAllReferences(filesToRemove);
                        }

                        try
                        {
                            Storage.FileSystem.DeleteDirectory(_receiveDir);
                        }
                        catch (IOException ex)
                        {
                            LogDebug("Could not delete contents of Temp\\Mirror directory: " + ex.Message);
                        }
                        
                        if (!accountSettings.IsHomeServer() && BackupIsPending())
                        {
                            try
                            {
                                LogInfo("Found previous partial backups that will be purged");

                                ssFactory.CreateTaskManager<ISSTaskManager>().QueueTask(StorageServerTasks.BackupPurgePartial, accountGuid,
                                    new Dictionary<string, string>
                                    {
                                        {"InitiatedBy", GetTaskDescription()}
                                    });
                            }
                            catch (IOException ex)
                            {
                                LogDebug("Could not queue BackupPurgePartial task to delete contents of Temp\\Backup directory: " + ex.Message);
                            }
                        }
                    }
                    catch (IncompleteFileException)
                    {
                        // An incomplete file ends the loop, leaving any remaining segments unread;
                        // execution still continues to the response and the finalisation steps.
                        LogWarn(Resources.Mirror_was_aborted_by_StorageServer);
                        _errorsFound = true;
                    }
                    catch (IOException ex)
                    {
                        var message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                        LogWarn(Resources.IOError_while_receiving_mirror_files_e, message.TrimEnd('\r', '\n'));
                        _errorsFound = true;
                    }
                    catch (Exception ex)
                    {
                        LogException(NLog.LogLevel.Error, ex.Message, ex);
                        LogError(Resources.Error_while_receiving_mirror_files_e, ex.Message.TrimEnd('\r', '\n'));
                        _errorsFound = true;
                    }

                    // Everything from here runs whether or not the loop failed.
                    StopProgress();

                    message = Resources.Finalizing_mirror;

                    var response = CallContext.Response;
                    // The 202 headers go to the raw network stream, past both segment layers.
                    response.StatusCode = 202;
                    response.WriteHeaders(_networkStream);

                    // Only after a clean receive are .Added index files in BackupDir renamed by
                    // dropping the last extension, e.g. a.index.Added becomes a.index.
                    if (!_errorsFound)
                    {
                        var addedFiles = from file in Storage.FileSystem.GetEntries(BackupDir, ReturnDirectories.No, SearchOption.AllDirectories)
                                         where file.ExtensionIs(".Added")
                                         select file.FullPath;

                        foreach (var index in addedFiles)
                        {
                            Storage.MoveFile(index, Path.ChangeExtension(index, null));
                        }

                        Storage.FileSystem.DeleteDirectoryContents(_receiveDir);
                    }

                    // Cleared here; MirrorReceiveIndex sets it when it receives index files for an
                    // account that has no data index.
                    LocalSettings.DataIndexPending = false;

                    if (filesToRemove.Count > 0)
                    {
                        if (filesToRemove.Count > 1)
                        {
                            LogWarn(Resources.x_files_requested_are_not_present_on_StorageServer_and_will_be_filtered_out_locally, filesToRemove.Count.ToString("N0"));
                        }
                        else
                        {
                            LogWarn(Resources.one_file_requested_is_not_present_on_StorageServer_and_will_be_filtered_out_locally);
                        }

                        // Files the sender lacks are also filtered out of the client indexes, with
                        // a singular or plural warning first.
                        FilterFilesFromClientIndexes(filesToRemove);
                    }

                    if (dataIndex != null)
                    {
                        dataIndex.SaveToFileIfDirty(this);
                        FillEventStats(dataIndex);
                    }
                    
                    // Orphan detection runs when mirror settings enable it, even without a data
                    // index.
                    DetectAndRepairOrphanFilesIfEnabled(SSGlobals.Settings.OrphanDetectionAfterMirror, dataIndex);
                    accountManager.QueueRollUpCheck(accountGuid);
                }
                finally
                {
                    // Runs even on failure: the mirror task is marked complete, the account is
                    // released, and the index is saved if dirty and disposed.
                    ssFactory.CreateMirrorManager().MirrorTaskCompleted(accountGuid, taskID);
                    this.activityManager.AccountLogout(this);

                    if (dataIndex != null)
                    {
                        dataIndex.SaveToFileIfDirty(this);
                        dataIndex.Dispose();
                    }
                }

                // The integrity check is queued after the account is released, using the account's
                // CRC, patch and fix settings.
                if (SSGlobals.Settings.IntegrityCheckAfterMirror)
                {
                    var checkCrcs = accountSettings.IntegrityCheckCrcs;
                    var checkPatches = accountSettings.IntegrityCheckPatches;
                    var fixErrors = accountSettings.IntegrityFixErrors;
                    QueueIntegrityCheck(checkCrcs, checkPatches, fixErrors, "Last", NLog.LogLevel.Warn, "MirrorReceiveData: IntegrityCheck after each mirror");
                }

                // The footprint is recalculated unless an integrity check that fixes errors has
                // just been queued.
                if (!SSGlobals.Settings.IntegrityCheckAfterMirror || !accountSettings.IntegrityFixErrors)
                {
                    QueueCalculateOnDiskFootprint();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here and then rethrown to the caller.
                LogException(NLog.LogLevel.Error, ex.Message, ex);
                throw;
            }
        }
    }
}
