/*
 * Uploads a mirror account's layout and index files, plus changed brief-case files, to the mirror
 * server. Execute checks the settings, logs in and fetches the server's account status, then
 * builds two file sets: GetFilesToSendGen3 picks layouts newer than the server's last backup date
 * together with their sibling files, and the brief-case folder yields files written after the
 * server's last brief date. Each set is streamed inside its own service transaction through a
 * throttled stream by SendFiles, which writes length-prefixed metadata, a byte count and the file
 * contents, ending with a zero marker. The fields total, resumableFiles and dataPosition are
 * shared between these steps. MirrorAccountStatus must be fetched before GetFilesToSendGen3 runs,
 * and resumableFiles must be assigned before SendFiles runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Common.Enums;
using Garmevan.StoragePlatform.Common.Structs;
using Garmevan.StoragePlatform.StorageServer.Properties;
using Resources = Garmevan.StoragePlatform.StorageServer.Properties.Resources;
using Garmevan.StoragePlatform.StorageServer.Structs;
using NLog;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using static Renvinex.Utilities.Storage;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.Strings;
using StreamExtensions = Renvinex.Utilities.Streams.Extensions;

namespace Garmevan.StoragePlatform.StorageServer.Tasks.Mirror.Gen3
{
    /// <summary>
    ///   Task that uploads all newly created G3+ index / layout files to the mirror server.
    /// </summary>
    public class MirrorSyncIndex : MirrorSyncBase
    {
        /// <summary>
        ///   Constructor needed during de-serialisation.
        /// </summary>
        public MirrorSyncIndex()
        {
            // Unlike the other two constructors, this one sets the message text and leaves
            // showProgressSpeed unset.
            LogContext["color"] = Globals.BaseSettings.MirrorColor;
            activityType = ActivityType.MirrorSyncIndex;
            message = Resources.Synchronising_backup_index_files;

            ProhibitedTasks();
        }

        /// <summary>
        ///   Initialises a new instance of the MirrorSyncIndex class with the specified task file.
        /// </summary>
        /// <param name="taskFile">This task file will be updated whenever a resume point is reached.</param>
        public MirrorSyncIndex(FileStream taskFile) : base(taskFile)
        {
            LogContext["color"] = Globals.BaseSettings.MirrorColor;
            activityType = ActivityType.MirrorSyncIndex;
            showProgressSpeed = true;

            ProhibitedTasks();
        }

        /// <summary>
        ///   Initialises a new instance of the MirrorSyncIndex class for the specified account number.
        /// </summary>
        /// <param name="account">Account number</param>
        public MirrorSyncIndex(string account)
        {
            // The log colour is set before Initialise(account) runs, and the activity type and
            // progress-speed flag are set after it.
            LogContext["color"] = Globals.BaseSettings.MirrorColor;
            Initialise(account);

            activityType = ActivityType.MirrorSyncIndex;
            showProgressSpeed = true;

            ProhibitedTasks();
        }

        /// <summary>
        ///   When implemented in a derived class, this method performs the task.
        /// </summary>
        public override void Execute()
        {
            // With no settings or no account directory the task finishes as done without logging
            // in.
            if(LocalSettings == null || accountSettings == null || !Directory.Exists(AccountDir))
            {
                //Dummy accountsettings is it could be null at this point and no point
                //continuing if there are no settings.
                isTaskDone = true;
                return;
            }

            // A failed login returns without setting isTaskDone, and because this is outside the
            // try block AccountLogout is not called.
            if(!DoLogin()) return;

            if(!CheckConversionStage())
            {
                isTaskDone = true;
                return;
            }

            try
            {
                // Returning here still runs the finally block's logout, and isTaskDone stays
                // false.
                if(MirrorAccountService == null) return;

                StartTelemetryOperation("Sync Indexes", "Mirror");

                MirrorAccountStatus = MirrorAccountService.GetAccountStatus(AccountGuid);

                // dataKey is only assigned when the cache lacks this account; otherwise it keeps
                // its current value, and GetFilesToSendGen3 skips the folder check while it is
                // null.
                if(!SSGlobals.DataKeyCache.ContainsKey(AccountGuid) && MirrorAccountStatus.DataKey.SafeLength() > 0)
                {
                    //Add the key to the encryption cache if it's not there already.
                    SSGlobals.DataKeyCache[AccountGuid] = MirrorAccountStatus.DataKey.Range(0);
                    dataKey = MirrorAccountStatus.DataKey;
                }

                // An account version of 5 ends the task as done, with no completion message.
                if(MirrorAccountStatus.AccountVer == 5)
                {
                    LogInfo(Resources.Skipping_Mirror_Account_has_not_been_upgraded_yet);
                    isTaskDone = true;
                    SkipDoneMessage = true;
                    return;
                }

                // bytesExpected sums the layout and index sizes, and briefBytesSent sums the
                // brief-case sizes; both drive progress and the final total.
                long bytesExpected = 0, briefBytesSent = 0;

                // Index.dat gates the brief-case scan: the folder is read only when this file
                // exists and is newer than LastBriefDate, or the server has no such date.
                string briefDataCheckpoint = Formatting.CombinePath(BriefDir, "Index.dat");

                var layoutsAndIndexesToTransfer = new Dictionary<string, IEnumerable<FileInformation>>();

                LogDebug("Generation 3 account detected.");

                if(!GetFilesToSendGen3(layoutsAndIndexesToTransfer)) return;

                var briefDataToTransfer = new SortedList<string, FileInfo>();
                // Ignore where files have not been updated since we previously sent them OK.
                if(File.Exists(briefDataCheckpoint) && (!MirrorAccountStatus.LastBriefDate.HasValue ||
                                                        (new FileInfo(briefDataCheckpoint).LastWriteTimeUtc > MirrorAccountStatus.LastBriefDate.Value)))
                {
                    sourceFiles = new SortedList<string, FileInfo>();

                    foreach(FileInformation briefFile in Storage.FileSystem.GetEntries(BriefDir, ReturnDirectories.None, SearchOption.TopDirectoryOnly))
                    {
                        if(Terminated) return;

                        if(MirrorAccountStatus.LastBriefDate.HasValue)
                        {
                            // A file is sent only when it was written more than 2 seconds after
                            // LastBriefDate: with a date of 10:00:00, a file at 10:00:02 is
                            // skipped and one at 10:00:03 is sent.
                            if(!((briefFile.LastWriteTimeUtc - MirrorAccountStatus.LastBriefDate.Value).TotalSeconds > 2))
                            {
                                // Ignore this one as is already backed up
                                continue;
                            }
                        }

                        briefBytesSent += briefFile.Size;
                        briefDataToTransfer.Add(briefFile.Name, new FileInfo(briefFile.FullPath));
                    }
                }

                // With nothing to send, the task ends as done and shows no message.
                if(briefDataToTransfer.Count == 0 && layoutsAndIndexesToTransfer.Count == 0)
                {
                    LogDebug("MirrorServer index files are current");
                    isTaskDone = true;
                    SkipDoneMessage = true;
                    return;
                }

                // For each layout, its sibling files are queued first and the layout itself last,
                // so the layout follows its associated files in the stream.
                var sortedFilesToSend = new List<KeyValuePair<string, FileInfo>>();
                //Populate the pairs containing the associated files of each layout, followed by the layout itself.
                if(layoutsAndIndexesToTransfer.Count > 0)
                {
                    // An empty list means SendFiles finds no resume offset, so every file is sent
                    // from its start.
                    resumableFiles = new SortedList<string, long>(0);

                    foreach(var pair in layoutsAndIndexesToTransfer)
                    {
                        FileInfo layoutFile = new FileInfo(pair.Key);

                        foreach(FileInformation indexFile in pair.Value)
                        {
                            bytesExpected += indexFile.Size;
                            // Names are made relative by dropping BackupDir and one separator:
                            // with BackupDir "D:\B", "D:\B\x\y.index" becomes "x\y.index".
                            string name = indexFile.FullPath.Substring(BackupDir.Length + 1);
                            KeyValuePair<string, FileInfo> indexPair = new KeyValuePair<string, FileInfo>(name, new FileInfo(indexFile.FullPath));
                            sortedFilesToSend.Add(indexPair);
                        }

                        bytesExpected += layoutFile.Length;

                        KeyValuePair<string, FileInfo> layoutPair = new KeyValuePair<string, FileInfo>(pair.Key.Substring(BackupDir.Length + 1), layoutFile);
                        sortedFilesToSend.Add(layoutPair);
                    }
                    // total grows by 50 per queued file (4 files add 200) and is written into the
                    // transfer header; it is replaced by the byte sum at the end.
                    total += sortedFilesToSend.Count * 50;
                }

                var timer = Stopwatch.StartNew();

                // Submit index/layout files
                if(sortedFilesToSend.Count > 0)
                {
                    // Progress is measured against bytesExpected, and the throttle stream's
                    // OnProgress updates dataPosition as bytes are written.
                    StartProgress(bytesExpected, false, null, true);

                    if(InSecureDataService == null) return;

                    Stream stream = null;
                    // The service hands back the upload stream through the ref argument, and it is
                    // then wrapped in a ThrottleStream. syncTran.Completed is set only after all
                    // files are written; termination or an IOException leaves the transaction
                    // disposed with Completed false.
                    using(var syncTran = InSecureDataService.SaveBackupIndexFiles(ref stream, this.AccountSettings.Generation))
                    {
                        using(stream = new ThrottleStream(OnGetNewMaxBytesPerSecond, stream, true)
                        {
                            OnProgress = bcs => dataPosition = bcs.BytesWritten
                        })
                        {
                            Debug.Assert(stream != null);

                            Debug.Assert(GroupAccountName != null);

                            try
                            {
                                LogDebug(Resources.Sending_x_to_MirrorServer, sortedFilesToSend.Count.QuantStr("layout and index file"));
                                SendFiles(stream, sortedFilesToSend);
                                if(Terminated) return;
                            }
                            catch(IOException ioe)
                            {
                                LogException(LogLevel.Warn, "Index files could not be sent; account may be locked.", ioe);
                                return;
                            }
                        }

                        syncTran.Completed = true;
                    }
                }

                // Submit (new) brief case files
                if(briefDataToTransfer.Count > 0)
                {
                    // resumableFiles is reset so no resume offsets carry over into the brief-case
                    // transfer.
                    resumableFiles = new SortedList<string, long>(0);

                    LogDebug(Resources.Sending_x_to_MirrorServer, briefDataToTransfer.Count.QuantStr(Resources.BriefCase_file));

                    StartProgress(briefBytesSent, false, null, true);

                    if(InSecureDataService == null) return;

                    Stream stream = null;
                    using(var syncTran = InSecureDataService.SaveBriefCaseFiles(ref stream))
                    {
                        using(stream = new ThrottleStream(OnGetNewMaxBytesPerSecond, stream, true)
                        {
                            OnProgress = bcs => dataPosition = bcs.BytesWritten
                        })
                        {
                            Debug.Assert(stream != null);

                            Debug.Assert(GroupAccountName != null);

                            SendFiles(stream, briefDataToTransfer);
                            if(Terminated) return;
                        }

                        syncTran.Completed = true;
                    }
                }

                timer.Stop();

                // After both transfers total holds the actual byte sum rather than the per-file
                // estimate.
                total = bytesExpected + briefBytesSent;
                isTaskDone = true;
                // The sync time is recorded only when every queued set was sent without
                // termination or error.
                LocalSettings.MirrorLastIndexSync = DateTime.UtcNow;
                SkipDoneMessage = true;
            }
            finally
            {
                // Logout runs on every exit once the try block has been entered.
                activityManager.AccountLogout(this);
            }
        }

        /// <summary>
        /// Fills the dictionary with each selected layout's full path mapped to its sibling files;
        /// it always returns true.
        /// </summary>
        private bool GetFilesToSendGen3(Dictionary<string, IEnumerable<FileInformation>> layoutsAndIndexesToTransfer)
        {
            var layouts = Storage.FileSystem.GetEntries(BackupDir, ReturnDirectories.None, SearchOption.AllDirectories).Where(file => file.ExtensionIs(".layout"));

            List<FileInformation> filteredLayouts = new List<FileInformation>();

            //Get only layouts 3rd Gen onwards, and optionally based on what the server knows
            //if has not done yet.
            if(MirrorAccountStatus.LastBackupDate.HasValue)
            {
                var last = MirrorAccountStatus.LastBackupDate.Value;
                // The first 14 characters of each layout's path below BackupDir are parsed with
                // ToDateTime, and only layouts strictly later than LastBackupDate are kept.
                filteredLayouts.AddRange(layouts.Where(index => index.FullPath.Substring(BackupDir.Length + 1, 14).ToDateTime() > last));
            }
            else
            {
                //We send everything if the last backup date is unknown.
                filteredLayouts = layouts.ToList();
            }

            foreach(var layout in filteredLayouts)
            {
                // When a data key is held, the layout's parent folder is checked against it before
                // that folder's files are listed.
                if(dataKey != null)
                {
                    //Rehydration needs to occur if encrypted so we check that the supplied dir (eg #01, #02) is valid.
                    Tasks.Gen3.BaseGen3.CheckIfEntityFolderIsSound(layout.ParentFolder, new[] { dataKey });
                }

                // Siblings are the .index, .ToAdd, .Added and .txt files in the layout's own
                // folder; the Where is enumerated later, when Execute walks the dictionary.
                var files = Storage.FileSystem.GetEntries(layout.ParentFolder, ReturnDirectories.None, SearchOption.TopDirectoryOnly).Where(file => file.ExtensionIs(".index") || file.ExtensionIs(".ToAdd") || file.ExtensionIs(".Added") || file.ExtensionIs(".txt"));
                layoutsAndIndexesToTransfer.Add(layout.FullPath, files);
            }
            return true;
        }

        /// <summary>
        ///   Final steps after all files are sent.
        /// </summary>
        internal override void Finalise(out long dataSent)
        {
            // dataPosition holds the byte count of the most recent stream, since each transfer's
            // OnProgress overwrites it.
            dataSent = dataPosition;
        }

        /// <summary>
        ///   Converts the value of this instance to a Human-readable string.
        /// </summary>
        public override String ToString()
        {
            return Resources.Synchronising_backup_index_files;
        }

        private void SendFiles(Stream stream, IEnumerable<KeyValuePair<string, FileInfo>> files)
        {
            // The header is UTF-8 key=value lines separated by CRLF, with total written in
            // invariant culture.
            byte[] transferHeader = Conversion.ToUtf8(Formatting.FormatWith("AccountGuid={0}\r\nTotal={1}\r\nAccountName={2}", AccountGuid, Conversion.ToInvariantString(total), GroupAccountName));
            WriteMetaData(stream, transferHeader);

            foreach(var index in files)
            {
                if(Terminated) return;

                // Zero-byte files get no metadata at all, so the receiver sees no entry for them.
                if(index.Value.Length == 0)
                {
                    LogDebug("Skipping zero-byte file: {0}", index.Key);
                    continue;
                }

                var metadata = Formatting.FormatWith("FileName={0}\r\nLastWriteTime={1}",
                                                     index.Key,
                                                     index.Value.LastWriteTimeUtc.ToBinary().ToInvariantString());
                long newPos;
                //This will populate newpos if there is an entry in the list
                //where the key is the same.
                if(resumableFiles.TryGetValue(index.Key, out newPos))
                {
                    metadata += Formatting.FormatWith("\r\nResumeAt={0}", newPos);
                }
                WriteMetaData(stream, Conversion.ToUtf8(metadata));

                using(var fs = Storage.ReadUncachedFile(index.Value.FullName))
                {
                    if(newPos > 0)
                    {
                        fs.Position = newPos;
                    }

                    // The count sent is the remaining bytes: a 1000-byte file resumed at 400
                    // announces 600.
                    long expected = fs.Length - newPos;

                    StreamExtensions.WriteInt64(stream, expected);
                    // The copy is given a callback that reports whether the task is still running.
                    fs.CopyTo(stream, (c, t) => !Terminated);
                }

                // Skipped zero-byte files are not counted.
                FilesSent++;
            }

            //Signal end of file-set
            StreamExtensions.WriteInt64(stream, 0L);
        }

        private void WriteMetaData(Stream stream, byte[] meta)
        {
            // Each metadata block is an Int64 byte length followed by the bytes themselves.
            StreamExtensions.WriteInt64(stream, meta.Length);
            StreamExtensions.Write(stream, meta);
        }
    }
}
