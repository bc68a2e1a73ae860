/*
 * Console maintenance commands for a storage server's account folders: print a data index and its
 * usage totals, write one setting into many accounts' settings files, walk a stored file's patch
 * chain, restore a stored file to a path, and hash a local file. Each command reads its options
 * from the CommandLineContext parameters and writes results to the console, with progress shown in
 * the console title. The chain walk and the restore both accept either a bucket file name (File)
 * or a hex Hash plus Size to build a thumbprint. They both let the thumbprint's compound-hash flag
 * choose between the DataFileGen3 and DataFileGen1 readers. The methods share no state, and each
 * disposes the index and readers it opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.StorageServer;
using Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;

namespace Garmevan.StoragePlatform.StorageServerService
{
    public partial class StorageServerService : SPService
    {
        /// <summary>
        /// Prints a data index's entries and usage totals for one account folder. Both an existing
        /// folder and a key must be supplied; otherwise only a message is printed.
        /// </summary>
        private static void DumpDataIndex(CommandLineContext context, string accountDir, byte[] dataKey)
        {
            if (accountDir == null || !Directory.Exists(accountDir) || dataKey == null)
            {
                Console.WriteLine(Properties.Resources.A_valid_account_folder_and_encryption_key_are_required);
            }
            else
            {
                // The DumpDataIndex parameter value also serves as an optional path to a saved
                // index file; if no file exists at that path, the account's own index is opened
                // instead.
                string dataIndexFilename = context.Parameters["DumpDataIndex"];
                DataIndex dataIndex;

                if (File.Exists(dataIndexFilename))
                {
                    // The index is rooted at the account's Data folder, and its contents are then
                    // loaded from the named file rather than from the account.
                    dataIndex = new DataIndex(Formatting.CombinePath(accountDir, "Data"), dataKey, false);
                    dataIndex.LoadFromFile(dataIndexFilename);
                }
                else
                {
                    dataIndex = DataIndex.GetIndex(accountDir, dataKey);
                }
                // Either branch yields an index that is disposed when this block ends, including
                // when listing or stats gathering throws.
                using (dataIndex)
                {
                    int totalFiles, uniqueFiles, dupedFiles, smallFiles, missingFiles;
                    long uniqueBytes, dupedBytes, totalBytes, missingBytes, diskBytes, dupedDiskBytes, missingDiskBytes;

                    // Passing Stats skips the entry listing and the hash map, leaving only the
                    // usage totals below.
                    if (!context.Parameters.ContainsKey("Stats"))
                    {
                        List<InstanceEntry> list = dataIndex.GetAllEntries();
                        // Sorting once by file name lets both filtered passes below print in the
                        // same order.
                        DataIndex.SortEntriesByFileName(list);

                        Console.WriteLine("-----===== Data index entries (base files):");
                        // An entry with an empty PrePatchThumbprint is listed as a base file and
                        // any other entry as a patch, so every entry appears in exactly one of the
                        // two lists.
                        foreach (InstanceEntry entry in list.Where(entry => entry.PrePatchThumbprint.IsEmpty))
                        {
                            Console.WriteLine(entry);
                        }

                        Console.WriteLine("-----===== Data index entries (patch files):");
                        foreach (InstanceEntry entry in list.Where(entry => !entry.PrePatchThumbprint.IsEmpty))
                        {
                            Console.WriteLine(entry);
                        }

                        // The legacy hash map may come back null or empty; in either case nothing
                        // is printed, not even the heading.
                        Dictionary<Thumbprint, Thumbprint> hashMap = dataIndex.LoadLegacyHashMap();
                        if (hashMap != null && hashMap.Count > 0)
                        {
                            Console.WriteLine("-----===== Data index hash map:");
                            foreach (KeyValuePair<Thumbprint, Thumbprint> kvp in hashMap)
                            {
                                Console.WriteLine("{0} <=> {1}", kvp.Key.ToLongString(), kvp.Value.ToLongString());
                            }
                        }
                    }

                    Console.WriteLine("Calculating Usage Stats...");
                    // All twelve totals come from one call; file counts print with thousand
                    // separators and byte counts through ToSizeString.
                    dataIndex.GetUsageStats(out uniqueFiles, out totalFiles, out dupedFiles, out smallFiles, out missingFiles, out uniqueBytes, out dupedBytes, out totalBytes, out missingBytes, out diskBytes, out dupedDiskBytes, out missingDiskBytes);
                    Console.WriteLine("-----=====");
                    Console.WriteLine("Unique files       : {0:N0}", uniqueFiles);
                    Console.WriteLine("Duped files        : {0:N0}", dupedFiles);
                    Console.WriteLine("Total files        : {0:N0}", totalFiles);
                    Console.WriteLine("Small files        : {0:N0}", smallFiles);
                    Console.WriteLine("Missing files      : {0:N0}", missingFiles);
                    Console.WriteLine("Protected          : {0}", Formatting.ToSizeString(uniqueBytes));
                    Console.WriteLine("Protected (duped)  : {0}", Formatting.ToSizeString(dupedBytes));
                    Console.WriteLine("Protected (total)  : {0}", Formatting.ToSizeString(totalBytes));
                    Console.WriteLine("Protected (missing): {0}", Formatting.ToSizeString(missingBytes));
                    Console.WriteLine("On disk            : {0}", Formatting.ToSizeString(diskBytes));
                    Console.WriteLine("On disk (duped)    : {0}", Formatting.ToSizeString(dupedDiskBytes));
                    Console.WriteLine("On disk (missing)  : {0}", Formatting.ToSizeString(missingDiskBytes));
                    Console.WriteLine("-----=====");
                }
            }
        }

        /// <summary>
        /// Writes one setting into every qualifying account folder under DataDir, optionally only
        /// where another setting starts with a given value. Both the target section and the filter
        /// section default to LocalSettings.
        /// </summary>
        private static void UpdateSettings(CommandLineContext context, string userKey)
        {
            string section = "LocalSettings";
            string key = null;
            string value = null;
            string filterSection = "LocalSettings";
            string filterKey = null;
            string filterValue = null;
            string baseDir = null;

            // Every parameter other than DataDir, the FILTER: ones and UpdateSettings itself is
            // taken as the setting to write. If several are given, the last one enumerated wins,
            // and the same holds for several filters.
            foreach (string currKey in context.Parameters.Keys)
            {
                if (currKey.Equals("DataDir", StringComparison.OrdinalIgnoreCase))
                {
                    baseDir = context.Parameters[currKey];
                }
                else if (currKey.StartsWith("FILTER:", StringComparison.OrdinalIgnoreCase))
                {
                    filterKey = currKey.Substring(7); // 7 = "FILTER:".Length
                    filterValue = context.Parameters[currKey];
                    // A dotted name is split into section and key, and only the first two parts
                    // are kept, so "Settings.A.B" gives section Settings and key A. Without a dot,
                    // the section stays LocalSettings.
                    if (filterKey.Contains("."))
                    {
                        string[] split = filterKey.Split('.');
                        filterSection = split[0];
                        filterKey = split[1];
                    }
                }
                else if (!currKey.Equals("UpdateSettings", StringComparison.OrdinalIgnoreCase))
                {
                    key = currKey;
                    value = context.Parameters[key];
                    if (key.Contains("."))
                    {
                        string[] split = key.Split('.');
                        section = split[0];
                        key = split[1];
                    }
                }
            }

            // Both DataDir and a target key are needed; otherwise the usage line is printed and no
            // file is changed.
            if (baseDir != null && key != null)
            {
                string[] accountDirs = Directory.GetDirectories(baseDir);
                foreach (string accountDir in accountDirs)
                {
                    string accountSettingsFile = Formatting.CombinePath(accountDir, "Settings.txt");
                    string localSettingsFile = Formatting.CombinePath(accountDir, "LocalSettings.txt");
                    // Only subfolders named as a GUID that hold both Settings.txt and
                    // LocalSettings.txt are touched; all other folders are skipped without a
                    // message.
                    if (Comparison.IsGuid(Path.GetFileName(accountDir)) &&
                        File.Exists(accountSettingsFile) && File.Exists(localSettingsFile))
                    {
                        try
                        {
                            // Both files are loaded for every account even though only one is
                            // written, because the filter may read from either.
                            LocalSettings localSettings = LocalSettings.GetOrCreate(localSettingsFile, null);
                            AccountSettings accountSettings = new AccountSettings(accountSettingsFile);

                            // The filter applies only when both its key and value are non-empty.
                            // Example: FILTER:Settings.Plan=Pro keeps an account whose Plan is
                            // "Professional", since the prefix match ignores case. It skips
                            // accounts where Plan is missing, empty or "Basic".
                            if (!Formatting.IsNullOrEmpty(filterKey) && !Formatting.IsNullOrEmpty(filterValue))
                            {
                                string accountSetting;

                                // Only the section name Settings, in any case, selects the account
                                // settings; every other section name falls through to the local
                                // settings. The write below follows the same rule.
                                if (filterSection.Equals("Settings", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (!accountSettings.TryGetValue(filterKey, out accountSetting))
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (!localSettings.TryGetValue(filterKey, out accountSetting))
                                    {
                                        continue;
                                    }
                                }

                                if (Formatting.IsNullOrEmpty(accountSetting) || !accountSetting.StartsWith(filterValue, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                            }

                            if (section.Equals("Settings", StringComparison.OrdinalIgnoreCase))
                            {
                                accountSettings[key] = value;
                                accountSettings.SaveToFile(accountSettingsFile);
                            }
                            else
                            {
                                localSettings[key] = value;
                                // Local settings are written back as name/value lines through
                                // Serialization, while account settings save themselves.
                                Serialization.SaveToFile(Conversion.ToNameValueLines(localSettings), localSettingsFile);
                            }
                            Console.WriteLine("{0} {1}.{2}={3}", accountDir, section, key, value);
                        }
                        catch (Exception e)
                        {
                            // A failure on one account is printed and the loop moves on to the
                            // next folder, so accounts already updated keep their changes.
                            Console.WriteLine("Could not save " + accountDir + @"\" + section + ": " + e.Message);
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Usage: -UpdateSettings DataDir={DataDir} {settings\\localsettings}.{setting}={new value} [FILTER:{settings\\localsettings}.{setting}={filter}]");
            }
        }

        /// <summary>
        /// Walks a patch chain from one stored data file back through each file it was patched
        /// from. It prints every link and, when asked, exports the files or checks CRCs. The start
        /// is either the File parameter, a bucket file name, or a Hash hex string plus Size.
        /// </summary>
        private static void DumpChain(CommandLineContext context, byte[] dataKey, string accountDir)
        {
            string exportPath = context.Parameters["ExportChain"];
            string checkCrc = context.Parameters["CheckCrc"];
            // Holds the bucket names already visited. Meeting one a second time means the chain
            // loops, and the walk stops with a message instead of repeating.
            List<string> processedHashes = new List<string>();
            Thumbprint thumbprint = Thumbprint.Empty;
            string prefix = string.Empty;
            string dataRoot = Formatting.CombinePath(accountDir, "Data");
            string bucketFileName = context.Parameters["File"];
            int linkNum;

            if (Formatting.IsNullOrEmpty(bucketFileName))
            {
                byte[] hash = Conversion.HexToBytes(context.Parameters["Hash"]);
                // A missing or unparsable Size becomes 0 through ToLong's default.
                long fileSize = Conversion.ToLong(context.Parameters["Size"], 0);
                thumbprint = new Thumbprint(hash, fileSize);
                bucketFileName = thumbprint.GetFileName();
            }

            // linkNum counts from 1, and prefix grows by four spaces per link, so each deeper link
            // prints further indented.
            linkNum = 1;
            using (DataIndex dataIndex = DataIndex.GetIndex(accountDir, dataKey))
            {
                // The loop also ends, without the end-of-chain line, when a patch carries no
                // pre-patch file name, because bucketFileName is then set to null.
                while (!Formatting.IsNullOrEmpty(bucketFileName))
                {
                    if (processedHashes.Contains(bucketFileName))
                    {
                        Console.WriteLine(prefix + bucketFileName + " has already been processed, patch loop!");
                        return;
                    }
                    processedHashes.Add(bucketFileName);

                    string dataPathAndFileName = Formatting.CombinePath(dataRoot, bucketFileName);
                    // When only a file name is known, the hash is read from that name. This covers
                    // a first link given by File, or a legacy-format pre-patch thumbprint that was
                    // cleared. The hash is then replaced by the thumbprint of the first index
                    // entry whose file-name hash matches; with no match, the bare hash is kept.
                    if (thumbprint.IsEmpty)
                    {
                        byte[] hashFromFile = Storage.GetHashFromBucketFileName(dataPathAndFileName, true);
                        thumbprint = hashFromFile;

                        foreach (InstanceEntry entry in dataIndex.GetAllEntries())
                        {
                            Thumbprint thisThumbprint = entry.Thumbprint;
                            if (thisThumbprint.GetHashForFileName().ContentsEquals(hashFromFile))
                            {
                                thumbprint = entry.Thumbprint;
                                break;
                            }
                        }
                    }
                    // disposeDataFile controls disposal in the finally block; it is cleared only after a
                    // successful CRC check on the Gen1 path.
                    bool disposeDataFile = true;
                    bool onDisk = File.Exists(dataPathAndFileName);
                    // GetEntry may return null; the reader is then opened straight from the Data
                    // folder with the key instead of through the index.
                    InstanceEntry dataIndexEntry = dataIndex.GetEntry(thumbprint);
                    // The compound-hash flag picks the Gen3 reader. This block always ends in
                    // continue or return, so the Gen1 block below runs only for thumbprints that
                    // are not compound.
                    if (thumbprint.IsCompoundHash)
                    {
                        DataFileGen3 datafile = dataIndexEntry != null ? new DataFileGen3(dataIndex, dataIndexEntry) : new DataFileGen3(dataRoot, dataKey, thumbprint, false);

                        try
                        {
                            Console.WriteLine(prefix + "{0}:", bucketFileName);
                            Console.WriteLine(prefix + "  No {0} in chain", linkNum);
                            Console.WriteLine(prefix + "  On Disk        = {0}", onDisk);
                            Console.WriteLine(prefix + "  DataIndexEntry        = {0}", dataIndexEntry);
                            Console.WriteLine(prefix + "  Hash           = {0} ({1})", Conversion.ToHex(thumbprint.Hash), thumbprint.HashType);
                            Console.WriteLine(prefix + "  Resulting size = {0:N0}", thumbprint.Size);
                            Console.WriteLine(prefix + "  Local size     = {0:N0}", datafile.DataLength);

                            // Export writes each link under its bucket name. A file on disk is
                            // hard-linked, with a copy if linking fails. A file that is not on
                            // disk but whose index entry has a volume id above zero is written
                            // through SaveSmallFileContent.
                            if (!string.IsNullOrEmpty(exportPath))
                            {
                                if (onDisk)
                                {
                                    if (!Storage.FileSystem.CreateHardLink(dataPathAndFileName, Formatting.CombinePath(exportPath, bucketFileName)))
                                    {
                                        Storage.CopyFile(dataPathAndFileName, Formatting.CombinePath(exportPath, bucketFileName), false);
                                    }
                                }
                                else if (dataIndexEntry != null && dataIndexEntry.VolumeId > 0)
                                {
                                    var path = Formatting.CombinePath(exportPath, bucketFileName);
                                    using (var destinationFile = Storage.CreateUncachedFile(path))
                                    {
                                        datafile.SaveSmallFileContent(destinationFile);
                                    }
                                }
                            }

                            if (datafile.IsPatch)
                            {
                                Console.WriteLine(prefix + "  -----------------");
                                if (datafile.PrePatchHashForFileName != null)
                                {
                                    bucketFileName = Storage.GetBucketFileName(datafile.PrePatchHashForFileName);
                                    // The next link's thumbprint comes from the pre-patch
                                    // thumbprint. A legacy-format one is replaced with Empty so
                                    // that the next pass rebuilds it from the bucket name and the
                                    // index.
                                    thumbprint = datafile.PrePatchThumbprint;
                                    if (thumbprint.IsLegacyFormat)
                                    {
                                        thumbprint = Thumbprint.Empty;
                                    }
                                }
                                else
                                {
                                    bucketFileName = null;
                                }
                                prefix = prefix + "    ";
                                linkNum++;
                            }
                            else
                            {
                                Console.WriteLine("-----<end-of-chain>---- " + linkNum.ToString() + " links found");
                                return;
                            }
                            // continue leaves through the finally block, so this reader is
                            // disposed before the next link's reader is opened.
                            continue;
                        }
                        finally
                        {
                            if (disposeDataFile)
                            {
                                datafile.Dispose();
                            }
                        }
                    }

                    {
                        // Follows the same steps as the Gen3 block, and also prints encryption,
                        // header flags, compression and the stored CRC, with an optional CRC
                        // check.
                        DataFileGen1 datafile = dataIndexEntry != null ? new DataFileGen1(dataIndex, dataIndexEntry) : new DataFileGen1(dataRoot, dataKey, thumbprint, false);

                        try
                        {
                            Console.WriteLine(prefix + "{0}:", bucketFileName);
                            Console.WriteLine(prefix + "  No {0} in chain", linkNum);
                            Console.WriteLine(prefix + "  On Disk        = {0}", onDisk);
                            Console.WriteLine(prefix + "  DataIndexEntry        = {0}", dataIndexEntry);
                            Console.WriteLine(prefix + "  Encryption     = {0}", datafile.Encryption);
                            Console.WriteLine(prefix + "  HeaderFlags     = {0}", datafile.HeaderFlags);
                            Console.WriteLine(prefix + "  Compression    = {0}", datafile.Compression);
                            Console.WriteLine(prefix + "  Hash           = {0} ({1})", Conversion.ToHex(thumbprint.Hash), thumbprint.HashType);
                            Console.WriteLine(prefix + "  Resulting size = {0:N0}", thumbprint.Size);
                            Console.WriteLine(prefix + "  Local size     = {0:N0}", datafile.DataLength);
                            Console.WriteLine(prefix + "  CRC            = {0:X8} ({0})", datafile.DataCrc);

                            // With CheckCrc set, the whole data stream is read through a CrcStream
                            // into Stream.Null. The printed CRC and byte count can then be
                            // compared with the stored DataCrc above. A read failure is printed
                            // and the walk carries on.
                            if (!Formatting.IsNullOrEmpty(checkCrc))
                            {
                                try
                                {
                                    using (WrapperStream sourceStream = datafile.GetDataStreamForReading())
                                    {
                                        Console.Write(prefix + "  Data = {0} bytes in {1}. ", sourceStream.Length, sourceStream.GetType().Name);
                                        using (CrcStream crcTester = new CrcStream(sourceStream, true))
                                        {
                                            crcTester.CopyTo(Stream.Null);

                                            Console.WriteLine(prefix + "CRC = {0:X8} ({0}), Bytes read = {1:N0}", crcTester.Crc, crcTester.Position);
                                        }
                                    }
                                    disposeDataFile = false;
                                }
                                catch (Exception e)
                                {
                                    Console.Write(prefix + "  Unable to check CRC: " + e.Message);
                                }
                            }

                            if (!string.IsNullOrEmpty(exportPath))
                            {
                                if (onDisk)
                                {
                                    Storage.FileSystem.CreateHardLink(dataPathAndFileName, Formatting.CombinePath(exportPath, bucketFileName));
                                }
                                else if (dataIndexEntry != null && dataIndexEntry.VolumeId > 0)
                                {
                                    var path = Formatting.CombinePath(exportPath, bucketFileName);
                                    using (var destinationFile = Storage.CreateUncachedFile(path))
                                    {
                                        datafile.SaveSmallFileContent(destinationFile);
                                    }
                                }
                            }

                            // Moves to the previous link as in the Gen3 block; a file that is not
                            // a patch ends the walk with the count of links found.
                            if (datafile.IsPatch)
                            {
                                Console.WriteLine(prefix + "  -----------------");
                                if (datafile.PrePatchHashForFileName != null)
                                {
                                    bucketFileName = Storage.GetBucketFileName(datafile.PrePatchHashForFileName);
                                    thumbprint = datafile.PrePatchThumbprint;
                                    if (thumbprint.IsLegacyFormat)
                                    {
                                        thumbprint = Thumbprint.Empty;
                                    }
                                }
                                else
                                {
                                    bucketFileName = null;
                                }
                                prefix = prefix + "    ";
                                linkNum++;
                            }
                            else
                            {
                                Console.WriteLine("-----<end-of-chain>---- " + linkNum.ToString() + " links found");
                                return;
                            }
                        }
                        finally
                        {
                            if (disposeDataFile)
                            {
                                datafile.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one stored file to restorePath, either as the resulting data or as this file's
        /// decompressed data alone. A key is required; without one, only a message is printed.
        /// </summary>
        private static void RestoreTo(CommandLineContext context, string accountDir, byte[] dataKey, string restorePath)
        {
            if (dataKey != null)
            {
                // WholeChain defaults to true, which selects the resulting stream; false selects
                // the decompressed data stream of this file only.
                bool resultingData = Conversion.ToBool(context.Parameters["WholeChain"], true);
                Thumbprint thumbprint = Thumbprint.Empty;
                string bucketFileName = context.Parameters["File"];

                if (Formatting.IsNullOrEmpty(bucketFileName))
                {
                    byte[] hash = Conversion.HexToBytes(context.Parameters["Hash"]);
                    long fileSize = Conversion.ToLong(context.Parameters["Size"], 0);
                    thumbprint = new Thumbprint(hash, fileSize);
                    bucketFileName = thumbprint.GetFileName();
                }

                Console.WriteLine("Restoring {0} to {1}", bucketFileName, restorePath);

                using (DataIndex dataIndex = DataIndex.GetIndex(accountDir, dataKey))
                {
                    // When only a file name was given, the hash is taken from the name. A 24-byte
                    // hash builds a thumbprint directly. Any other length is matched against each
                    // index entry's file-name hash, and with no match the restore stops with an
                    // error.
                    if (thumbprint.IsEmpty)
                    {
                        byte[] hash = Storage.GetHashFromBucketFileName(bucketFileName, true);
                        if (hash.Length == 24)
                        {
                            thumbprint = new Thumbprint(hash);
                        }
                        else
                        {
                            foreach (InstanceEntry entry in dataIndex.GetAllEntries())
                            {
                                if (entry.Thumbprint.GetHashForFileName().ContentsEquals(hash))
                                {
                                    thumbprint = entry.Thumbprint;
                                    break;
                                }
                            }
                        }

                        if (thumbprint.IsEmpty)
                        {
                            Console.Error.WriteLine("File {0} was not found in data index", bucketFileName);
                            return;
                        }
                    }
                    InstanceEntry dataIndexEntry = dataIndex.GetEntry(thumbprint);

                    // Gen3 is used only when the index holds an entry with a compound thumbprint.
                    // A missing entry always takes the Gen1 path, which is then opened from the
                    // Data folder with the key.
                    if (dataIndexEntry != null && dataIndexEntry.Thumbprint.IsCompoundHash)
                    {
                        {
                            using (DataFileGen3 datafile = new DataFileGen3(dataIndex, dataIndexEntry))
                            {
                                datafile.AsyncStreamsEnabled = Conversion.ToBool(context.Parameters["Async"], true);
                                // DisableSeeking defaults to false here but to true on the Gen1
                                // path below; Async defaults to true on both paths.
                                datafile.DisableSeeking = Conversion.ToBool(context.Parameters["DisableSeeking"], false);

                                var sourceStream = resultingData ? datafile.GetResultingCompressedStream() : datafile.GetDecompressedDataStream();
                                RestoreFile(restorePath, sourceStream);
                            }
                        }
                    }
                    else
                    {
                        using (DataFileGen1 datafile = dataIndexEntry != null ? new DataFileGen1(dataIndex, dataIndexEntry) : new DataFileGen1(Formatting.CombinePath(accountDir, "Data"), dataKey, thumbprint, false))
                        {
                            datafile.AsyncStreamsEnabled = Conversion.ToBool(context.Parameters["Async"], true);
                            datafile.DisableSeeking = Conversion.ToBool(context.Parameters["DisableSeeking"], true);
                            var sourceStream = resultingData ? datafile.GetResultingDataStream() : datafile.GetDecompressedDataStream(true);
                            RestoreFile(restorePath, sourceStream);
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("A valid encryption key is required.");
            }
        }

        /// <summary>
        /// Copies the stream into a new uncached file at restorePath. The stream is disposed when
        /// the copy ends, whether or not it succeeds.
        /// </summary>
        private static void RestoreFile(string restorePath, WrapperStream sourceStream)
        {
            using (sourceStream)
            {
                using (var destinationFile = Storage.CreateUncachedFile(restorePath))
                {
                    sourceStream.CopyTo(destinationFile, delegate (long bytesCopiedSoFar, long bytesTotal)
                    {
                        // Progress is shown in the console title, and the check keeps an empty or
                        // unknown total from being divided by. For example, 512 MB copied of 2,048
                        // MB shows "25.00% complete".
                        if (bytesTotal > 0)
                        {
                            Console.Title = String.Format("{0:N2}% complete", bytesCopiedSoFar * 100.0F / bytesTotal);
                        }

                        return true;
                    });
                }
            }
        }

        /// <summary>
        /// Hashes a local file with MD5 by default, or with SHA256, SHA1 or CRC32 when that flag is
        /// given. The flags are checked in that order, so SHA256 wins over SHA1. When BlockSize is
        /// given, each block is also hashed and listed.
        /// </summary>
        private static void HashFile(CommandLineContext context)
        {
            string hashFile = context.Parameters["HashFile"];
            string blockSizeArg = context.Parameters["BlockSize"];
            bool processBlocks;
            int blockSize;

            if (!File.Exists(hashFile))
            {
                Console.WriteLine("File not found: {0}",hashFile);
                return;
            }

            // A BlockSize that cannot be parsed falls back to 1048576 bytes. Without the
            // parameter, the same size is used only as the read buffer.
            if (!string.IsNullOrEmpty(blockSizeArg))
            {
                blockSize = Conversion.ToInt(blockSizeArg, 1048576);
                processBlocks = true;
                Console.WriteLine("Individual blocks will also be hashed");
            }
            else
            {
                blockSize = 1048576;
                processBlocks = false;
            }

            Console.WriteLine("Using a block size of {0}", Formatting.ToSizeStringTrimmed(blockSize));
            byte[] buffer = new byte[blockSize];

            string hashType;
            Func<HashAlgorithm> createHashFunction;

            if (context.Parameters.ContainsKey("SHA256"))
            {
                createHashFunction = CryptoUtils.CreateSha256;
                hashType = "SHA256";
            }
            else if (context.Parameters.ContainsKey("SHA1"))
            {
                createHashFunction = CryptoUtils.CreateSha1;
                hashType = "SHA1";
            }
            else if (context.Parameters.ContainsKey("CRC") || context.Parameters.ContainsKey("CRC32"))
            {
                createHashFunction = CryptoUtils.CreateCrc32;
                hashType = "CRC32";
            }
            else
            {
                createHashFunction = CryptoUtils.CreateMd5;
                hashType = "MD5";
            }

            // Both instances come from the same factory. fileHasher accumulates over all blocks
            // through TransformBlock, while blockHasher is reused per block with ComputeHash,
            // which starts afresh on each call.
            HashAlgorithm fileHasher = createHashFunction();
            HashAlgorithm blockHasher = createHashFunction();
            int blockNum = 0;

            if (processBlocks)
            {
                Console.WriteLine("Block |   Offset   | Hash ({0})", hashType);
                Console.WriteLine(new string('-', 60));
            }

            Stopwatch everySnippet = Stopwatch.StartNew();

            using (WrapperStream stream = Storage.ReadUncachedFile(hashFile).AsyncRead())
            {
                long fileSize = stream.Length;
                long bytesRead = 0, read;
                // Only the count returned by ReadGreedy is hashed, so a short final block is
                // handled. The offset column shows bytesRead before it is advanced. For example, a
                // 2.5 MiB file with 1 MiB blocks lists blocks 0, 1 and 2 at offsets 0, 1 MB and 2
                // MB.
                while ((read = stream.ReadGreedy(buffer)) > 0)
                {
                    if (processBlocks)
                    {
                        byte[] blockHash = blockHasher.ComputeHash(buffer, 0, (int)read);
                        Console.WriteLine("{0,5} | {1,10} | {2}", blockNum, Formatting.ToSizeString(bytesRead), Conversion.ToHex(blockHash));
                        blockNum++;
                    }
                    bytesRead += read;

                    fileHasher.TransformBlock(buffer, 0, (int)read, null, 0);

                    // The stopwatch restarts after each update, so the title changes at most once
                    // per 500 ms however fast blocks are read.
                    if (everySnippet.ElapsedMilliseconds >= 500)
                    {
                        Console.Title = String.Format("{0:N2}% Complete. {1} of {2} hashed...", bytesRead.AsPercentageOf(fileSize), Formatting.ToSizeString(bytesRead), Formatting.ToSizeString(fileSize)); // Update the title bar

                        everySnippet.Restart();
                    }
                }

                // A zero-length TransformFinalBlock completes the hash so that fileHasher.Hash can
                // be read. It must follow the last TransformBlock call.
                fileHasher.TransformFinalBlock(buffer, 0, 0); // Finalize the hash
            }
            if (processBlocks)
            {
                Console.WriteLine(new string('-', 60));
            }

            Console.WriteLine("{0} for file is {1}", hashType, Conversion.ToHex(fileHasher.Hash));
        }
    }
}
