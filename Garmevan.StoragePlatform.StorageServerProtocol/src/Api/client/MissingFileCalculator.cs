/*
 * Works out which logical files listed in a client index still need uploading, by looking up each
 * entry's thumbprint in the account's data index. A file counts as present if the data index marks
 * it present on disk. Large files also count as present if they can be hard-linked in from the
 * shared global directory and registered in the data index. With dedupe on, a thumbprint is
 * reported only once per call. GetRanges returns the missing item ids as a comma-separated range
 * string, while StreamRanges writes them as binary segments interleaved with keep-alive bytes;
 * both reset the seen-thumbprint set first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer.Interface;
using Garmevan.StoragePlatform.StorageServer.Structs;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using NLog;
using Renvinex.StoragePlatform.Indexing;
using Index = Garmevan.StoragePlatform.Indexing.Index;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Garmevan.StoragePlatform.Common.Enums;
using System.Diagnostics;

namespace Garmevan.StoragePlatform.StorageServerProtocol.Api.client
{
    public class MissingFileCalculator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Once the seen set grows past this count, it is purged before the next add.
        /// </summary>
        private readonly int dedupeHashSetLimit;
        private readonly string accountDir;
        private readonly string dataDir;
        /// <summary>
        /// Stays null unless the account settings file exists and single-instance storage applies
        /// to all backups; null turns off every global lookup.
        /// </summary>
        private readonly string globalDir;
        private readonly string indexFilePath;
        private readonly byte[] dataKey;
        private readonly BackupLayout layout;
        private readonly bool dedupe;
        /// <summary>
        /// Files at or below this size are never fetched from the global directory, and they are
        /// the first to be dropped from the dedupe set.
        /// </summary>
        private readonly long smallFileThreshold;
        /// <summary>
        /// Rebuilt at the start of each GetRanges or StreamRanges call.
        /// </summary>
        private HashSet<Thumbprint> missingThumbprints;

        public MissingFileCalculator(ISSFactory ssFactory, string accountGuid, string indexFilePath, byte[] dataKey,
            BackupLayout layout, bool dedupe, int dedupeHashSetLimit)
        {
            var accountManager = ssFactory.CreateAccountManager();
            this.accountDir = accountManager.GetAccountDirectory(accountGuid);
            this.dataDir = Formatting.CombinePath(accountDir, "Data");
            this.indexFilePath = indexFilePath;
            this.dataKey = dataKey;
            this.layout = layout;
            this.dedupe = dedupe;
            this.dedupeHashSetLimit = dedupeHashSetLimit;
            // The server-wide value serves as the default; an account setting below may replace
            // it.
            this.smallFileThreshold = SSGlobals.Settings.SmallFileThreshold;

            var accountSettingsFilePath = Formatting.CombinePath(accountDir, "Settings.txt");
            if (Storage.FileSystem.FileExists(accountSettingsFilePath))
            {
                var settings = AccountSettings.GetOrCreate(accountSettingsFilePath, accountGuid);
                if (settings.TryGetValue("SmallFileThreshold", out var threshold) &&
                    !string.IsNullOrEmpty(threshold))
                {
                    // The current threshold is passed as the default argument for the conversion.
                    this.smallFileThreshold = threshold.ToLong(this.smallFileThreshold);
                }
                
                // Any other combination leaves globalDir null.
                if (!settings.SisDisabled && settings.SisBehaviour == SisBehaviour.SisOnAllBackups)
                {
                    this.globalDir = accountManager.GetGlobalDirectory(accountGuid, settings);
                }
            }
        }
        
        public string GetRanges()
        {
            string range = "";
            using (var dataIndex = DataIndex.GetIndex(accountDir, this.dataKey))
            {
                // IsFileMissing runs lazily while ToRange enumerates, so the data index must still
                // be open; that is why the query sits inside the using block.
                missingThumbprints = new HashSet<Thumbprint>(Thumbprint.Comparer);
                var missingFiles = Index.GetEntriesFromClientIndex(indexFilePath, layout)
                    .Select(metaEntry => metaEntry.Entry)
                    .OfType<LogicalFileEntry>()
                    .Where(entry => IsFileMissing(entry, dataIndex))
                    .Select(entry => entry.ItemId);
                // Example: if the callback receives (3,5) and then (9,9), the result is "3-5,9".
                missingFiles.ToRange((b, e) =>
                {
                    // The comma goes only between ranges, never before the first.
                    if (range.Length > 0)
                    {
                        range += ",";
                    }

                    if (b == e)
                    {
                        range += b.ToInvariantString();
                    }
                    else
                    {
                        range += b.ToInvariantString() + "-" + e.ToInvariantString();
                    }

                    return true;
                });
            }
            
            return range;
        }

        // Protocol:
        // - write [segment type] [int at]
        //  0, [int from] [int to] --> range
        // 1, [int at] --> single id
        // 2 --> keep-alive 
        // 3 --> end of list
        public void StreamRanges(Stream stream)
        {
            using (var dataIndex = DataIndex.GetIndex(accountDir, this.dataKey))
            {
                // A keep-alive byte is sent only after more than 1000 lookups and more than 10
                // seconds since the timer last restarted; both conditions must hold.
                int keepAliveCounter = 0;
                const int KEEPALIVE_COUNT = 1000;
                const int KEEPALIVE_MS = 10000;
                var keepAliveTimer = Stopwatch.StartNew();
                
                missingThumbprints = new HashSet<Thumbprint>(Thumbprint.Comparer);
                var missingFiles = Index.GetEntriesFromClientIndex(indexFilePath, layout)
                    .Select(metaEntry => metaEntry.Entry)
                    .OfType<LogicalFileEntry>()
                    .Where(entry => IsFileMissing(entry, dataIndex, () => {
                           if (keepAliveCounter > KEEPALIVE_COUNT && keepAliveTimer.ElapsedMilliseconds > KEEPALIVE_MS)
                           {
                               // Byte 2 can arrive between any two segments, so the reader must
                               // skip it wherever it appears.
                               stream.WriteByte(2);
                               keepAliveCounter = 0;
                               keepAliveTimer.Restart();
                           }
                           keepAliveCounter++;
                       })
                    )
                    .Select(entry => entry.ItemId);
                missingFiles.ToRange((b, e) =>
                {
                    if (b == e)
                    {
                        stream.WriteByte(1);
                        stream.WriteInt32(b);
                        // Writing a segment also shows the link is alive, so the timer restarts;
                        // the lookup counter, however, is not reset.
                        keepAliveTimer.Restart();
                    }
                    else
                    {
                        stream.WriteByte(0);
                        stream.WriteInt32(b);
                        stream.WriteInt32(e);
                        keepAliveTimer.Restart();
                    }

                    return true;
                });
                
                // The end marker is written even when no ids were missing, giving the reader an
                // explicit stop.
                stream.WriteByte(3);
            }
        }

        /// <summary>
        /// Returns true when the entry must be transferred. The keepAlive callback runs after each
        /// data index lookup, so it fires once per entry checked.
        /// </summary>
        private bool IsFileMissing(LogicalFileEntry entry, DataIndex dataIndex, System.Action keepAlive = null)
        {
            InstanceEntry instanceEntry = dataIndex.GetEntry(entry.Thumbprint);
            keepAlive?.Invoke();
            // A data index entry alone is not enough; it must also be flagged present on disk.
            if (instanceEntry != null && instanceEntry.PresentOnDisk)
                return false;
            
            bool alsoMissingFromGlobalDir = true;
            if (globalDir != null)
            {
                // Unknown sizes are treated as large. For example, with globalDir set, a file
                // under the threshold keeps alsoMissingFromGlobalDir true and is reported, while a
                // larger file that links successfully is not.
                if (entry.Thumbprint.SizeIsUnknown || entry.Thumbprint.Size > this.smallFileThreshold)
                {
                    alsoMissingFromGlobalDir = !AddFileFromGlobal(entry.Thumbprint, dataIndex);
                }
            }

            bool needsTransfer = 
                (this.globalDir == null || alsoMissingFromGlobalDir) 
                && (!dedupe || AddMissingThumbprint(entry.Thumbprint));
            return needsTransfer;
        }

        /// <summary>
        /// Returns false only for a thumbprint already in the set. Example with a limit of 1000:
        /// the add that finds 1001 entries first removes every known-size thumbprint at or below
        /// the threshold. If none were removed, it empties the set, and earlier thumbprints may
        /// then be reported a second time.
        /// </summary>
        private bool AddMissingThumbprint(Thumbprint thumbprint)
        {
            if (missingThumbprints.Count > dedupeHashSetLimit)
            {
                if (missingThumbprints.RemoveWhere(
                    t => !t.SizeIsUnknown && t.Size <= this.smallFileThreshold) == 0)
                {
                    // for big datasets, even after purging the smaller thumbprints, we're still beyond limit
                    missingThumbprints.Clear();
                }
            }
            return missingThumbprints.Add(thumbprint);
        }

        /// <summary>
        /// True means the file is now linked into the data directory and registered in the data
        /// index. Any exception is logged at debug level and returns false, so the file is then
        /// treated as missing.
        /// </summary>
        private bool AddFileFromGlobal(Thumbprint thumbprint, DataIndex dataIndex)
        {
            try
            {
                if (!CreateHardLinkToGlobalFile(thumbprint))
                    return false;

                // The file is opened from the data directory, through the link just made, for
                // reading only.
                using (var dataFile = new Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage.DataFileGen3(
                    dataDir, this.dataKey, thumbprint, false, System.Security.Cryptography.CryptoStreamMode.Read, System.Threading.CancellationToken.None))
                {
                    dataFile.Open();
                    var instanceEntry = AddFileToDataIndex(dataFile, dataIndex);
                    logger.Trace("Imported existing file {0}", instanceEntry);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Debug(e, "Error while trying to add file from Global storage: {0}", thumbprint);
                return false;
            }
        }

        /// <summary>
        /// Links the global copy under the same file name in the account's data directory,
        /// returning the file system call's result.
        /// </summary>
        private bool CreateHardLinkToGlobalFile(Thumbprint thumbprint)
        {
            var fileName = thumbprint.GetFileName();
            return Storage.FileSystem.CreateHardLink(
                Formatting.CombinePath(globalDir, fileName),
                Formatting.CombinePath(dataDir, fileName));
        }

        private InstanceEntry AddFileToDataIndex(
            Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage.DataFileGen3 dataFile, DataIndex dataIndex)
        {
            // Registers the file with its thumbprint, data length and pre-patch thumbprint as read
            // from the opened file.
            var instanceEntry = dataIndex.AddPendingReference(
                dataFile.Thumbprint, dataFile.DataLength, dataFile.PrePatchThumbprint);
            // This is the same flag IsFileMissing tests first when deciding whether a file is
            // present.
            instanceEntry.PresentOnDisk = true;
            return instanceEntry;
        }
    }
}
