/*
 * Provides console diagnostics for locating files inside an account's stored backups and for
 * exporting them. GetFileInfoGen1 and GetFileInfoGen3 each walk every backup under the account's
 * Backups folder and enumerate the client index entries. They pick out entries whose server file
 * name or client path matches the command line, print their details through the ConsoleWrite
 * helpers, and can hard-link or copy the matching data into an export folder. GetOutputStream and
 * IsInsideDirectory keep exported files under the chosen folder. BriefCase lists a separate
 * BriefCase index, converting its encryption first if the normal open fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.Blowfish;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using SingleInstanceStorage = Garmevan.StoragePlatform.StorageServer.SingleInstanceStorage;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServerService
{
    public partial class StorageServerService : SPService
    {
        /// <summary>
        /// Searches the older backup format, where each backup is a single encrypted client index
        /// file with an optional ".filter" hash list beside it, and prints every logical file entry
        /// that matches File or ClientFile.
        /// </summary>
        private static void GetFileInfoGen1(CommandLineContext context, string accountDir, byte[] dataKey)
        {
            string serverFileFromCommandLine = context.Parameters["File"];
            string clientFile = context.Parameters["ClientFile"];
            string exportChainDirectory = context.Parameters["ExportChain"];
            // Either spelling of the flag turns on the same mode: only matches whose path hash
            // appears in the backup's .filter list are printed.
            bool showOnlyFiltered = context.IsParameterTrue("Filtered") || context.IsParameterTrue("FilteredOnly");

            // Only a null File stops the run here, so passing File as an empty string with no
            // ClientFile still runs and matches every logical entry.
            if (string.IsNullOrEmpty(clientFile) && serverFileFromCommandLine == null)
            {
                Console.WriteLine("Please specify a value for File or ClientFile");
                return;
            }

            string backupDir = Formatting.CombinePath(accountDir, "Backups");
            List<BackupInfo> backups = BackupInfo.GetBackups(backupDir, null, false, false, false, true, false);

            for (int i = 0; i < backups.Count; i++)
            {
                BackupInfo backupInfo = backups[i];

                Console.WriteLine("Scanning client index {0} of {1} {2}", i + 1, backups.Count, backupInfo);

                string backupPath = Formatting.CombinePath(backupDir, backupInfo.FileName);
                // The filter list sits beside the backup and shares its name, with the extension
                // swapped to ".filter".
                string filterPath = Path.ChangeExtension(backupPath, ".filter");

                // Each backup gets a fresh hash list; if the .filter file is absent, the list
                // stays empty and no entry counts as filtered.
                HashList filteredFileHashes = new HashList();
                if (File.Exists(filterPath))
                {
                    filteredFileHashes.LoadFromFile(filterPath);
                }
                // The client index is opened and decrypted with the account's data key, and the
                // using block closes it before the next backup is scanned.
                using (Stream stream = Index.GetStreamForClientFile(backupPath, dataKey, null))
                {
                    IEnumerable<IndexMetaEntry> entryEnumerator = Index.GetEntriesFromClientStream(stream, null, Guid.Empty, null, true, true, false, null, false, false, null);
                    foreach (IndexMetaEntry metaEntry in entryEnumerator)
                    {
                        LogicalFileEntry fileEntry = metaEntry.Entry as LogicalFileEntry;

                        // Entries that are not LogicalFileEntry are skipped entirely, so nothing
                        // but logical file entries can match in this format.
                        if (fileEntry != null)
                        {
                            string serverFile = fileEntry.Thumbprint.GetFileName();

                            string path = null;
                            bool isClientFile;
                            // ClientFile takes precedence; otherwise the server name must start
                            // with File, so an empty File matches every logical entry.
                            if (!string.IsNullOrEmpty(clientFile))
                            {
                                path = metaEntry.PathData;
                                isClientFile = path.IndexOf(clientFile, StringComparison.OrdinalIgnoreCase) >= 0;
                            }
                            else
                            {
                                isClientFile = serverFile != null && serverFile.StartsWith(serverFileFromCommandLine, StringComparison.OrdinalIgnoreCase);
                            }

                            // search for filtered
                            bool filtered = false;
                            if (isClientFile)
                            {
                                // A non-negative result means the entry's PathHash was found in
                                // the hash list by comparing against each candidate hash; a
                                // negative result means it is absent.
                                filtered = filteredFileHashes.FindInSortedList(e => fileEntry.PathHash.CompareTo(e)) >= 0;

                                if (showOnlyFiltered)
                                {
                                    // In filtered-only mode, a name match that is not in the
                                    // filter list is dropped here rather than printed.
                                    isClientFile = filtered;
                                }
                            }

                            if (isClientFile)
                            {
                                // The path was already read when ClientFile was used for matching;
                                // otherwise it is read only now, for a confirmed match.
                                if (path == null)
                                {
                                    path = metaEntry.PathData;
                                }

                                Console.WriteLine("    Found: type = {0}, path hash = {1}", fileEntry.EntryType, fileEntry.PathHash.ToHex());
                                Console.WriteLine("           client path = {0}", path);

                                ConsoleWriteFileDetails(metaEntry, fileEntry, filtered);

                                if (!string.IsNullOrEmpty(exportChainDirectory))
                                {
                                    // The data file is looked up by its thumbprint-derived name in
                                    // the account's Data folder and linked flat into the export
                                    // folder; a missing data file is silently skipped.
                                    string fullServerPath = Formatting.CombinePaths(accountDir, "Data", serverFile);
                                    if (File.Exists(fullServerPath))
                                    {
                                        string exportPath = Formatting.CombinePath(exportChainDirectory, serverFile);

                                        Storage.FileSystem.CreateHardLink(fullServerPath, exportPath);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches by server file name: the entry must be a LogicalFileEntry whose thumbprint file
        /// name starts with partialPath, ignoring case. Embedded or empty entries never match this
        /// way.
        /// </summary>
        protected static bool MatchPath(IndexMetaEntry entry, string partialPath)
        {
            if (entry.Entry == null)
            {
                return false;
            }

            LogicalFileEntry fileEntry = entry.Entry as LogicalFileEntry;
            if (fileEntry == null)
            {
                return false;
            }

            return fileEntry.Thumbprint.GetFileName().StartsWith(partialPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches by client path: an entry matches when partialClientPath occurs anywhere in its
        /// PathData, ignoring case. For example, "docs\\report" matches
        /// "C:\\Users\\x\\Docs\\Report.txt". An empty PathData never matches.
        /// </summary>
        protected static bool MatchClientPath(IndexMetaEntry entry, string clientPath)
        {
            string path = entry.PathData;
            if (Formatting.IsNullOrEmpty(entry.PathData))
            {
                return false;
            }

            return path.IndexOf(clientPath, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A non-empty server name (File) takes precedence and ClientFile is then ignored. When
        /// both are empty the entry matches, which is how a Filtered-only run lists every missing
        /// file.
        /// </summary>
        protected static bool MatchingEntry(IndexMetaEntry entry, string partialPath, string clientPath)
        {
            if (!string.IsNullOrEmpty(partialPath))
            {
                return MatchPath(entry, partialPath);
            }

            return string.IsNullOrEmpty(clientPath) || MatchClientPath(entry, clientPath);

        }

        /// <summary>
        /// Searches the newer backup format, where each backup is a folder of ".index" files
        /// described by a layout. It reports logical and embedded entries, marks logical files
        /// whose data is missing from the data index, and can hard-link or copy matches out,
        /// grouped by backup day.
        /// </summary>
        private static void GetFileInfoGen3(CommandLineContext context, string accountDir, byte[] dataKey)
        {
            string serverFileFromCommandLine = context.Parameters["File"];
            string clientFile = context.Parameters["ClientFile"];
            string exportChainDirectory = context.Parameters["ExportChain"];
            string exportDate = context.Parameters["ExportDate"];
            bool showOnlyFiltered = context.IsParameterTrue("Filtered") || context.IsParameterTrue("FilteredOnly");

            // Unlike Gen1, a Filtered run needs no search term; the "filter" here is the
            // missing-data check below.
            if (!Formatting.IsNullOrEmpty(serverFileFromCommandLine))
            {
                Console.WriteLine("Searching for partial path: {0}", serverFileFromCommandLine);
            }
            else if (!Formatting.IsNullOrEmpty(clientFile))
            {
                Console.WriteLine("Searching for client file: {0}", clientFile);
            }
            else if (!showOnlyFiltered)
            {
                Console.WriteLine("Please specify a value for File or ClientFile");
                return;
            }

            SingleInstanceStorage.DataIndex dataIndex = null;
            string dataIndexPath = Formatting.CombinePaths(accountDir, "Data", "DataIndex.dat");

            // The data index is optional for a plain search, but filtered-only mode depends on it,
            // so once past this block filtered-only mode always has a loaded dataIndex.
            if (File.Exists(dataIndexPath))
            {
                Console.WriteLine("Loading Data Index from {0}...", dataIndexPath);
                dataIndex = new SingleInstanceStorage.DataIndex(Formatting.CombinePath(accountDir, "Data"), dataKey, false);
                dataIndex.LoadFromFile(dataIndexPath, null);
            }
            else if (showOnlyFiltered)
            {
                Console.WriteLine("Unable to determine filtered files since data index is missing");
                return;
            }
            string backupDir = Formatting.CombinePath(accountDir, "Backups");
            List<BackupInfo> backups = BackupInfo.GetBackups(backupDir, null, false, false, false, true, true);
            for (int i = 0; i < backups.Count; i++)
            {
                BackupInfo backupInfo = backups[i];
                // The first 14 characters of the layout file name serve as the key matched against
                // ExportDate and as the name of the per-backup export subfolder. A layout name
                // shorter than 14 characters makes Substring throw.
                string backupDay = (Formatting.GetFileNameAnyPlatform(backupInfo.LayoutPath)).Substring(0, 14);
                // A backup is scanned when ExportDate is empty, is "all" in any case, or equals
                // its 14-character key exactly; every other backup is skipped without output.
                if (Formatting.IsNullOrEmpty(exportDate) || exportDate.Equals("all", StringComparison.OrdinalIgnoreCase) || exportDate == backupDay)
                {
                    // These flags and the titles let each backup and index header be printed once,
                    // just before its first match, so backups without matches add nothing to the
                    // console output; progress shows only in the window title.
                    bool foundBackup = false;
                    string title = string.Format("Scanning backup {0} of {1} {2}", i + 1, backups.Count, backupInfo);
                    Console.Title = title;
                    string backupPath = Formatting.CombinePath(backupDir, backupInfo.FileName);

                    // Only files with the ".index" extension directly inside the backup folder are
                    // read as client indexes.
                    List<FileInformation> indexFiles = Storage.FileSystem.GetEntries(backupPath).Where(file => file.ExtensionIs(".index")).ToList();

                    // One layout, built with the data key, is shared by every index file in this
                    // backup.
                    BackupLayout layout = new BackupLayout(backupInfo.LayoutPath, new[] { dataKey });

                    foreach (FileInformation indexFileInfo in indexFiles)
                    {
                        bool foundIndex = false;

                        string indexTitle = string.Format("    Scanning client index {0}", indexFileInfo.FullPath);
                        Console.Title = indexTitle.Trim();
                        IEnumerable<IndexMetaEntry> entryEnumerator = Index.GetEntriesFromClientIndex(indexFileInfo.FullPath, layout, true, true, false);
                        foreach (IndexMetaEntry metaEntry in entryEnumerator)
                        {
                            long serverFileLength;
                            string serverFile;
                            LogicalFileEntry fileEntry = metaEntry.Entry as LogicalFileEntry;
                            EmbeddedFileEntry embeddedFileEntry = metaEntry.Entry as EmbeddedFileEntry;
                            bool missing = false;
                            if (fileEntry == null)
                            {
                                // Embedded entries hold their data inline, so a Filtered run,
                                // which lists only missing logical files, skips them too; any
                                // other entry type is always skipped.
                                if (embeddedFileEntry == null || showOnlyFiltered) // embedded entries are not missing
                                {
                                    continue;
                                }
                                serverFile = metaEntry.PathData;
                                serverFileLength = embeddedFileEntry.Size;
                            }
                            else
                            {
                                if (dataIndex != null) // check for missing messages only if data index is available (offline BCD does not have data index)
                                {
                                    SingleInstanceStorage.InstanceEntry instanceEntry = dataIndex.GetEntry(fileEntry.Thumbprint);
                                    // A logical file counts as missing when the data index has no
                                    // entry for its thumbprint, or has one that is not present on
                                    // disk.
                                    missing = instanceEntry == null || !instanceEntry.PresentOnDisk;
                                    if (showOnlyFiltered && !missing) // missing files are not filtered (backup never saw the original file)
                                    {
                                        continue;
                                    }
                                }
                                // For logical files, the server name and length come from the
                                // thumbprint; for embedded entries, they came from the client path
                                // and the embedded size.
                                serverFile = fileEntry.Thumbprint.GetFileName();
                                serverFileLength = fileEntry.Thumbprint.Size;
                            }

                            if (MatchingEntry(metaEntry, serverFileFromCommandLine, clientFile))
                            {
                                if (!foundBackup)
                                {
                                    Console.ForegroundColor = ConsoleColor.Yellow;
                                    Console.WriteLine(title);
                                    foundBackup = true;
                                }
                                if (!foundIndex)
                                {
                                    Console.ForegroundColor = ConsoleColor.White;
                                    Console.WriteLine(indexTitle);
                                    foundIndex = true;
                                }

                                // color matches by their entry state
                                if (missing)
                                {
                                    Console.ForegroundColor = ConsoleColor.Red;
                                }
                                else
                                {
                                    switch (metaEntry.Entry.State)
                                    {
                                        case IndexEntryState.Active:
                                            Console.ForegroundColor = ConsoleColor.Gray; break;
                                        case IndexEntryState.New:
                                            Console.ForegroundColor = ConsoleColor.DarkGreen; break;
                                        case IndexEntryState.Deleted:
                                            Console.ForegroundColor = ConsoleColor.DarkRed; break;
                                        case IndexEntryState.Purged:
                                            Console.ForegroundColor = ConsoleColor.Red; break;
                                        case IndexEntryState.Unknown:
                                            Console.ForegroundColor = ConsoleColor.DarkRed; break;
                                        case IndexEntryState.Reference:
                                            Console.ForegroundColor = ConsoleColor.DarkCyan; break;
                                        case IndexEntryState.ExtendedType:
                                            Console.ForegroundColor = ConsoleColor.Magenta; break;
                                        case IndexEntryState.Unchanged:
                                            Console.ForegroundColor = ConsoleColor.White; break;
                                        case IndexEntryState.Update:
                                            Console.ForegroundColor = ConsoleColor.DarkRed; break;
                                        case IndexEntryState.UnknownUpdate:
                                            Console.ForegroundColor = ConsoleColor.DarkRed; break;
                                        case IndexEntryState.DirectoryDeletedCache:
                                            Console.ForegroundColor = ConsoleColor.DarkRed; break;
                                        case IndexEntryState.ClosedState:
                                            Console.ForegroundColor = ConsoleColor.Red; break;
                                        default:
                                            Console.ForegroundColor = ConsoleColor.Red; break; // unexpected state
                                    }
                                }

                                Console.WriteLine("        Found: type = {0}, state = {1}", metaEntry.Entry.EntryType, metaEntry.Entry.State);
                                Console.WriteLine("               client path = {0}", metaEntry.PathData);

                                // Gen3 passes its missing flag into the slot Gen1 uses for
                                // filtered, so the "filtered" value printed for Gen3 matches
                                // reports whether the data is missing.
                                if (fileEntry != null)
                                {
                                    ConsoleWriteFileDetails(metaEntry, fileEntry, missing);
                                }
                                else
                                {
                                    ConsoleWriteEmbeddedFileDetails(metaEntry, embeddedFileEntry);
                                }

                                if (!string.IsNullOrEmpty(exportChainDirectory))
                                {
                                    // For embedded entries, serverFile is the client path, so this
                                    // lookup uses that path under the Data folder.
                                    string attachmentPath = Formatting.CombinePaths(accountDir, "Data", serverFile);
                                    // Exports are grouped by backup: each backup's key becomes a
                                    // subfolder of ExportChain, which is created only when the
                                    // first link is made.
                                    string attachmentOutputDir = Formatting.CombinePath(exportChainDirectory, backupDay);
                                    if (File.Exists(attachmentPath))
                                    {
                                        string linkPath = Formatting.CombinePath(attachmentOutputDir, serverFile);
                                        // serverFile can carry path segments (for embedded entries
                                        // it is a client path), so the combined link path is
                                        // checked to stay under the day folder before anything is
                                        // created.
                                        if (IsInsideDirectory(attachmentOutputDir, linkPath))
                                        {
                                            if (!Directory.Exists(attachmentOutputDir))
                                            {
                                                Directory.CreateDirectory(attachmentOutputDir);
                                            }
                                            Storage.FileSystem.CreateHardLink(attachmentPath, linkPath);
                                            Console.WriteLine("Created a hardlink to {0}", attachmentPath);
                                        }
                                        else
                                        {
                                            Console.WriteLine("Skipped hardlink for {0}: target is outside of {1}", serverFile, attachmentOutputDir);
                                        }
                                    }

                                    // Copying actual file contents needs both ExportChain (checked
                                    // above) and a non-empty ExportDate; "all" copies from every
                                    // scanned backup.
                                    if (!Formatting.IsNullOrEmpty(exportDate) && (exportDate.Equals("all", StringComparison.OrdinalIgnoreCase) || exportDate == backupDay))
                                    {
                                        try
                                        {
                                            if (embeddedFileEntry != null)
                                            {
                                                using (UncachedFileStream outputStream = GetOutputStream(metaEntry, attachmentOutputDir))
                                                {
                                                    // The output is sized to the expected length before
                                                    // writing, so the file has its final size even if
                                                    // the write stops early.
                                                    outputStream.SetLength(serverFileLength);
                                                    outputStream.Write(embeddedFileEntry.Data);
                                                }
                                            }
                                            else
                                            {
                                                // Logical file data is rebuilt from the
                                                // single-instance store through the data index's
                                                // valid entry for the thumbprint, then copied up to
                                                // the thumbprint's recorded size.
                                                SingleInstanceStorage.DataFileGen3 dataFile = new SingleInstanceStorage.DataFileGen3(dataIndex, dataIndex.GetValidEntry(fileEntry.Thumbprint));
                                                using (WrapperStream dataStream = dataFile.GetResultingDataStream())
                                                {
                                                    using (UncachedFileStream outputStream = GetOutputStream(metaEntry, attachmentOutputDir))
                                                    {
                                                        outputStream.SetLength(serverFileLength);
                                                        dataStream.CopyTo(outputStream, serverFileLength, null);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            Console.WriteLine("Failed to export client file");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a client path into outputDir and opens a new file there. Separators are localized,
        /// leading separators are trimmed and ':' becomes '_'; for example "C:\\Users\\a.txt"
        /// becomes outputDir\\C_\\Users\\a.txt. It throws IOException when the result would fall
        /// outside outputDir.
        /// </summary>
        private static UncachedFileStream GetOutputStream(IndexMetaEntry file, string outputDir)
        {
            string localFullpath = Conversion.LocalizeSeparators(file.PathData);
            // Without trimming the leading separator, a rooted path such as "\\share\\f" could
            // make the combine step ignore outputDir.
            string restorePath = localFullpath.TrimStart(Path.DirectorySeparatorChar).Replace(':', '_');
            string targetFile = Formatting.CombinePaths(outputDir, restorePath);
            // A client path containing ".." segments, such as "..\\..\\x", resolves above
            // outputDir and is refused here before any folder or file is created.
            if (!IsInsideDirectory(outputDir, targetFile))
            {
                Console.WriteLine("Client path {0} resolves outside of {1}", localFullpath, outputDir);
                throw new IOException(string.Format("Client path {0} resolves outside of {1}", localFullpath, outputDir));
            }
            Console.WriteLine("Exporting {0} to {1}", localFullpath, targetFile);

            // outputDir is reused to hold the target's own parent folder, so nested client folders
            // are created before the file is opened.
            outputDir = Path.GetDirectoryName(targetFile);
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // FileMode.Create overwrites an existing file of the same name, so exporting the same
            // entry twice keeps only the last copy.
            return new UncachedFileStream(targetFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, FileOptions.SequentialScan, 65536, 65536);
        }

        /// <summary>
        /// Both paths go through GetFullPath, so "." and ".." segments are resolved before
        /// comparing, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // The base always ends with exactly one separator, so a sibling that shares its prefix
            // does not pass: with base "C:\\out", the path "C:\\out2\\f" fails, while "C:\\out\\f"
            // passes.
            string baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string pathFull = Path.GetFullPath(path);
            return pathFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Prints the thumbprint, legacy hash, sizes, CRC, data format and patch base for a logical
        /// file entry; shared by both formats.
        /// </summary>
        private static void ConsoleWriteFileDetails(IndexMetaEntry metaEntry, LogicalFileEntry fileEntry, bool filtered)
        {
            // The server name and hash are printed only for non-MD5 thumbprints.
            if (fileEntry.Thumbprint.HashType != ThumbprintHash.MD5)
            {
                Console.WriteLine("               server path = {0}", fileEntry.Thumbprint.GetFileName());
                Console.WriteLine("               {0} = {1}", fileEntry.Thumbprint.HashType, fileEntry.Thumbprint.Hash.ToHex());
            }

            if (fileEntry.LegacyDataHash != null)
            {
                // A thumbprint is built from the legacy hash only to obtain the hash type label
                // for printing.
                Thumbprint thumbprint = new Thumbprint(fileEntry.LegacyDataHash, fileEntry.Size);
                Console.WriteLine("               legacy {0} = {1}", thumbprint.HashType, fileEntry.LegacyDataHash.ToHex());
            }
            // The CRC is shown as eight uppercase hex digits, for example 0x1A2B prints as
            // 00001A2B.
            Console.WriteLine("               client size  = {0}, server size = {1}, CRC = {2}, filtered = {3}", fileEntry.Thumbprint.Size, fileEntry.LocalSize, fileEntry.LocalCrc.ToString("X8"), filtered);

            if (metaEntry.Header != null)
            {
                // DataFormatIndex is bounds-checked against the header's format table; with three
                // formats and an index of 5, "out of range" is printed instead of throwing.
                string dataFormat = fileEntry.DataFormatIndex < metaEntry.Header.DataFormats.Length ? metaEntry.Header.DataFormats[fileEntry.DataFormatIndex] : "out of range";
                Console.WriteLine("               scanned size = {0}, item id = {1}, format = {2} ({3})", fileEntry.ScannedSize, fileEntry.ItemId, dataFormat, fileEntry.DataFormatIndex);
            }

            // Patch entries also print the thumbprint of the file they were patched from.
            PatchFileEntry patchEntry = fileEntry as PatchFileEntry;
            if (patchEntry != null)
            {
                Console.WriteLine("               base {0} = {1}", patchEntry.PrePatchThumbprint.HashType, patchEntry.PrePatchThumbprint.Hash.ToHex());
                // The base file name is printed only when the base thumbprint's size is known.
                if (!patchEntry.PrePatchThumbprint.SizeIsUnknown)
                {
                    Console.WriteLine("               base file = {0}", patchEntry.PrePatchThumbprint.GetFileName());
                }
            }
        }

        /// <summary>
        /// Prints the inline data size, item id and data format of an embedded entry, plus its
        /// extra map when one is present.
        /// </summary>
        private static void ConsoleWriteEmbeddedFileDetails(IndexMetaEntry metaEntry, EmbeddedFileEntry fileEntry)
        {
            string dataFormat = fileEntry.DataFormatIndex < metaEntry.Header.DataFormats.Length ? metaEntry.Header.DataFormats[fileEntry.DataFormatIndex] : "out of range";
            Console.WriteLine("               embedded file, data size = {0}, item id = {1}, format = {2} ({3})", fileEntry.Data.Length, fileEntry.ItemId, dataFormat, fileEntry.DataFormatIndex);

            if (metaEntry.ExtraMap != null)
            {
                // Each extra map item is shown as "Name (N bytes)", with the reference index
                // appended for reference items, and all items are joined by ToCSV.
                Console.WriteLine("               extra map = {0}", metaEntry.ExtraMap.Select(mapEntry => $"{mapEntry.Key.Name} ({mapEntry.Data.Length} bytes){(mapEntry.IsReferenceEntry ? $" (Reference Index = {mapEntry.ReferenceIndex})" : "")}").ToCSV());
            }
        }

        /// <summary>
        /// Lists the client path of every entry in the account's BriefCase index. A missing folder
        /// or null key stops it early.
        /// </summary>
        private static void BriefCase(string accountDir, byte[] dataKey)
        {
            if (!Directory.Exists(accountDir) || dataKey == null)
            {
                Console.WriteLine(Properties.Resources.A_valid_account_folder_and_encryption_key_are_required);
                return;
            }

            string briefCaseIndex = Formatting.CombinePaths(accountDir, "BriefCase", "Index.dat");
            if (!File.Exists(briefCaseIndex))
            {
                Console.WriteLine("BriefCace Index file not found");
                return;
            }

            Console.WriteLine("BriefCase index entries:");
            Stream sourceStream;
            // If the index cannot be opened as a client file, a CryptographicException sends it
            // through a one-time conversion: decrypt with Blowfish CBC, encrypt again with AES
            // CBC, then open again.
            try
            {
                sourceStream = Index.GetStreamForClientFile(briefCaseIndex, dataKey, null);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                using (BlowfishStream inputStream = Storage.ReadUncachedFile(briefCaseIndex).DecryptWithBlowfishCBC(dataKey))
                {
                    // The converted copy goes to a ".New" file; both using blocks close their
                    // streams before the original is replaced, so the original is deleted only
                    // after the copy is complete.
                    using (WrapperStream outputStream = Storage.CreateFile(briefCaseIndex + ".New", 0).EncryptWithAesCBC(dataKey))
                    {
                        inputStream.CopyTo(outputStream);
                    }
                }

                // The original is deleted first, then the new copy is moved into its place,
                // leaving the index at the same path for the second open.
                Storage.DeleteFile(briefCaseIndex, false);
                Storage.MoveFile(briefCaseIndex + ".New", briefCaseIndex);

                // This second open is not guarded; if the converted file still fails to open, the
                // exception leaves the method.
                sourceStream = Index.GetStreamForClientFile(briefCaseIndex, dataKey, null);
            }

            // Whichever path produced sourceStream, this using block disposes it once enumeration
            // finishes.
            using (sourceStream)
            {
                var entries = Index.GetEntriesFromClientStream(sourceStream, null, Guid.Empty, null, true, true, true);
                foreach (var entry in entries)
                {
                    Console.WriteLine(entry.PathData);
                }
            }
        }

    }
}
