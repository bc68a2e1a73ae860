/*
 * Prints the entries of a client backup index to the console as a command-line diagnostic, and can
 * optionally recreate its folders and files under a target directory. DumpBackupIndex first
 * settles the decryption key, then walks the index entries and prints each one by type. Per-entry
 * extra metadata goes to DumpExtraMap, which decodes Windows basic-info, hard-link and
 * reparse-point blobs with the help of the reparse-tag naming helpers. DumpLayout separately
 * prints the header, mount points and feature details of a backup layout file. Each printer keeps
 * a rough count of lines written so DumpBackupIndex can pause every page when paging is requested.
 */
using Garmevan.StoragePlatform.Common;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.StorageServer;
using Newtonsoft.Json.Linq;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Index = Garmevan.StoragePlatform.Indexing.Index;

namespace Garmevan.StoragePlatform.StorageServerService
{
    public partial class StorageServerService : SPService
    {
        /// <summary>
        /// Command handler for DumpBackupIndex. A non-null dataKey is used as the decryption key as
        /// is; otherwise the key comes from the -Key parameter and may be hashed or replaced by a
        /// derived data key, depending on which files sit next to the index. Console colours are
        /// changed per entry and left as the last entry set them.
        /// </summary>
        private static void DumpBackupIndex(CommandLineContext context, byte[] dataKey)
        {
            // Either help switch prints usage and stops before any file or key is touched.
            if (context.IsParameterTrue("?") || context.IsParameterTrue("-help"))
            {
                Console.WriteLine("Dumps the contents of a backup index.");
                Console.WriteLine("Usage: DumpBackupIndex -File=pathToIndex -Key=encryptionKey [V[erbose]] [M[eta]]");
                return;
            }
            // A missing -File parameter and a path that does not exist both end here with the
            // usage hint.
            string indexFileName = context.Parameters["File"];
            if (!File.Exists(indexFileName))
            {
                Console.WriteLine("Backup Index file required, e.g. -File=D:\\guid.index");
                return;
            }
            // The -Key text is taken as its raw UTF-8 bytes; whether it is hashed or swapped for a
            // derived data key is decided below.
            byte[] key = dataKey;
            if (key == null)
            {
                string userKey = context.Parameters["Key"];
                key = userKey == null ? null : Conversion.ToUtf8(userKey);
                if (key == null)
                {
                    Console.WriteLine("Encryption key required, e.g. -Key=password");
                    return;
                }
            }

            BackupLayout layout = null;
            string backupPathName = Path.GetDirectoryName(indexFileName);
            // The layout is looked for in the index's own directory, and the first entry with a
            // .layout extension is used; with none, the index is read with the plain key.
            FileInformation layoutFile = Storage.FileSystem.GetEntries(backupPathName).FirstOrDefault(file => file.ExtensionIs(".layout"));
            if (layoutFile != null)
            {
                // A layout is opened with the SHA-256 of the password bytes, the same hashing
                // DumpLayout applies to its -Key. A caller-supplied dataKey is passed through
                // unhashed.
                if (dataKey == null)
                {
                    key = key.ToSHA256Hash();
                }
                string layoutPathName = layoutFile.FullPath;
                layout = new BackupLayout(layoutPathName, key);
            }
            else if (dataKey == null)
            {
                // Without a layout, the parent of the backup directory is treated as the account
                // directory. If it holds Settings.txt, the account's data key is derived from it.
                string accountParent = Path.GetDirectoryName(backupPathName);
                string setting = Formatting.CombinePath(accountParent, "Settings.txt");
                if (File.Exists(setting))
                {
                    AccountSettings accountSettings = new AccountSettings(setting);
                    // The account directory name must be a GUID or start with one. A 36-character
                    // prefix is the length of a hyphenated GUID string, so a name like
                    // "<guid>-old" is cut back to "<guid>" before the second check.
                    string account = Path.GetFileName(accountParent) ?? string.Empty;
                    if (!account.IsGuid())
                    {
                        if (account.Length > 36)
                        {
                            account = account.Remove(36);
                        }
                        if (!account.IsGuid())
                        {
                            Console.WriteLine("The account directory must be (or start with) a valid GUID");
                            return;
                        }
                    }

                    // If no data key can be derived, key stays as the raw password bytes and the
                    // index is read with those.
                    if (SPUtils.TryGetDataKey(accountSettings.FixedKey, account, key, out dataKey, out _))
                    {
                        key = dataKey;
                    }
                }
            }

            // Each switch accepts a short and a long spelling. Paging also accepts "Paged".
            bool verbose = context.IsParameterTrue("V") || context.IsParameterTrue("Verbose");
            bool meta = context.IsParameterTrue("M") || context.IsParameterTrue("Meta");
            bool paged = context.IsParameterTrue("P") || context.IsParameterTrue("Page") || context.IsParameterTrue("Paged");
            bool createFolders = context.IsParameterTrue("CreateFolders");
            bool createFiles = context.IsParameterTrue("CreateFiles");
            // Folders and files are created relative to -Target, or relative to the process's
            // current directory when -Target is absent.
            string targetFolder = context.Parameters["Target"] ?? Environment.CurrentDirectory;
            string filter = context.Parameters["Filter"];
            int pageLineCount = 0; // about how many rows were printed since the last page break
            Console.WriteLine("Backup index entries:");
            // The three true flags are passed the same way on both overloads; only the key source
            // differs between a layout and a plain key.
            var entries = layout == null
                ? Index.GetEntriesFromClientIndex(indexFileName, key, true, true, true)
                : Index.GetEntriesFromClientIndex(indexFileName, layout, true, true, true);
            foreach (var entry in entries)
            {
                // The page break is checked before each entry, so one page can run past 50 lines
                // by however many lines a single entry prints. Console.ReadLine blocks until the
                // user presses Enter.
                if (paged && pageLineCount > 50)
                {
                    Console.WriteLine("Press <Enter> for next page...");
                    Console.ReadLine();
                    pageLineCount = 0;
                }
                string pathData = entry.PathData;
                // With no -Filter every entry is shown. Otherwise only entries whose path data
                // satisfies Matches (called with false) are printed or created.
                if (string.IsNullOrEmpty(filter) || filter.Matches(pathData, false))
                {
                    var indexEntry = entry.Entry;
                    // Records with no index entry, or whose meta type is not File, go to the
                    // header/meta branch. Only real file-type records reach the type switch below.
                    if (indexEntry == null || entry.EntryType != MetaEntryType.File)
                    {
                        // Non-file records are only printed when meta is set; account records also when verbose
                        if (meta || (verbose && entry.EntryType == MetaEntryType.Account))
                        {
                            // A null path prints as "<null>" and an empty one as "<root>", so the
                            // two cases stay distinct in the output.
                            string path = pathData ?? "<null>";
                            if (path.Length == 0)
                            {
                                path = "<root>";
                            }
                            Console.ForegroundColor = ConsoleColor.DarkGray;
                            Console.WriteLine("{0,12} - {1}", entry.EntryType, path);
                            pageLineCount++;
                            // Account records carry the backup header, whose seven summary lines
                            // are counted by hand in the increment that follows.
                            if (entry.EntryType == MetaEntryType.Account)
                            {
                                Console.WriteLine("               account = {0}", entry.Header.AccountGuid);
                                Console.WriteLine("               date = {0:s}", entry.Header.BackupDate);
                                Console.WriteLine("               backup-set = {0}", entry.Header.BackupSet);
                                Console.WriteLine("               backup-sets = {0}", entry.Header.BackupSetInfos.Select(info => $"{info.Description} ({info.Index})").ToCSV());
                                Console.WriteLine("               os = {0}", entry.Header.OS);
                                Console.WriteLine("               case sensitive = {0}, comparator = {1}", entry.Header.CaseSensitive, entry.Header.Comparator);
                                Console.WriteLine("               data formats = {0}", entry.Header.DataFormats.ToCSV());
                                Console.WriteLine("               map keys = {0}", entry.Header.MapKeys.Select(mapKey => $"{mapKey.Name} ({mapKey.Deduplicate})").ToCSV());
                                pageLineCount += 7;
                                // For account records the header's extra map is dumped instead of
                                // the entry's own, and DumpExtraMap returns how many lines it
                                // wrote.
                                pageLineCount += DumpExtraMap(entry.Header.ExtraMap, meta);
                            }
                            else if (entry.ExtraMap != null)
                            {
                                pageLineCount += DumpExtraMap(entry.ExtraMap, meta);
                            }
                            if (meta)
                            {
                                Console.WriteLine("               start offset = {0}", entry.StartOffset);
                                pageLineCount++;
                            }
                        }
                    }
                    else
                    {
                        // Every case prints one summary line in a bright colour and then switches
                        // to a darker shade for the indented detail lines that follow.
                        switch (indexEntry.EntryType)
                        {
                            case IndexEntryType.File:
                                Console.ForegroundColor = ConsoleColor.Gray;
                                Console.WriteLine("{0,12} - {1}", "File", pathData);
                                Console.ForegroundColor = ConsoleColor.DarkGray;
                                break;
                            case IndexEntryType.Patch:
                                Console.ForegroundColor = ConsoleColor.Cyan;
                                Console.WriteLine("{0,12} - {1}", "Patch", pathData);
                                Console.ForegroundColor = ConsoleColor.DarkCyan;
                                break;
                            case IndexEntryType.OpenFile:
                                Console.ForegroundColor = ConsoleColor.Green;
                                Console.WriteLine("{0,12} - {1}", "File", pathData);
                                Console.ForegroundColor = ConsoleColor.DarkGreen;
                                break;
                            case IndexEntryType.Directory:
                                if (createFolders)
                                {
                                    // Colons are replaced so a drive-qualified path such as
                                    // "C:\Data" becomes "C_\Data" and can be combined under the
                                    // target folder.
                                    string folderName = Formatting.CombinePath(targetFolder, pathData.Replace(':', '_'));
                                    // A path that resolves outside the target, for example through
                                    // ".." segments, is reported and not created.
                                    if (IsWithinFolder(targetFolder, folderName))
                                    {
                                        Directory.CreateDirectory(folderName);
                                        // The directory's timestamp is set to the entry's
                                        // last-modified time.
                                        Directory.SetLastWriteTimeUtc(folderName, entry.Entry.LastModified);
                                    }
                                    else
                                    {
                                        Console.WriteLine("Skipping folder {0}: path is outside the target folder", pathData);
                                        pageLineCount++;
                                    }
                                }

                                Console.ForegroundColor = ConsoleColor.Yellow;
                                Console.WriteLine("{0,12} - {1}", "Directory", pathData);
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                // NodeIndex is shown only in verbose mode, and this cast relies on
                                // directory records being DirectoryEntry instances.
                                if (verbose)
                                {
                                    Console.WriteLine("               index = {0}", ((DirectoryEntry)entry.Entry).NodeIndex);
                                    pageLineCount++;
                                }
                                break;
                            case IndexEntryType.Inline:
                                Console.ForegroundColor = ConsoleColor.Blue;
                                Console.WriteLine("{0,12} - {1}", "Inline", pathData);
                                Console.ForegroundColor = ConsoleColor.DarkBlue;
                                break;
                            case IndexEntryType.Link:
                                Console.ForegroundColor = ConsoleColor.Blue;
                                Console.WriteLine("{0,12} - {1}", "Link", pathData);
                                Console.ForegroundColor = ConsoleColor.DarkBlue;
                                break;
                            case IndexEntryType.Embedded:
                                Console.ForegroundColor = ConsoleColor.White;
                                Console.WriteLine("{0,12} - {1}", "Embedded", pathData);
                                Console.ForegroundColor = ConsoleColor.Gray;
                                break;
                            case IndexEntryType.Hashless:
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("{0,12} - {1}", "Hashless", pathData);
                                Console.ForegroundColor = ConsoleColor.DarkRed;
                                break;
                            default:
                                Console.ForegroundColor = ConsoleColor.Red;
                                // Unknown types print their numeric value and continue straight to
                                // the next entry, skipping the line count, the detail lines and
                                // file creation below.
                                Console.WriteLine("{0,12} - Invalid Entry Type", indexEntry.EntryType);
                                continue;
                        }

                        // Counts the single summary line written by whichever case above ran.
                        pageLineCount++;
                        if (verbose)
                        {
                            if (entry.EntryName != null)
                            {
                                // The raw entry name is printed as the hex of its UTF-8 bytes, so
                                // names that do not display well are still visible exactly.
                                Console.WriteLine("               name = {0}", Conversion.ToUtf8(entry.EntryName).ToHex());
                            }
                            // The last-changed time is printed only for entries of version 9 or
                            // later. For older entries it is left out and the line ends after the
                            // modified time.
                            string changed = entry.Version < 9 ? null : $", changed = {entry.Entry.LastChanged:s}";
                            Console.WriteLine("               modified = {0:s}{1}, state = {2}", entry.Entry.LastModified, changed, entry.Entry.State);
                            pageLineCount++;

                            // The pattern order matters: the first matching type wins. The Header
                            // guard makes hashless entries without a header print no extra detail
                            // line.
                            switch (entry.Entry)
                            {
                                case LogicalFileEntry fileEntry:
                                    bool isPointReparse = entry.Entry.State == IndexEntryState.IsPointReparse;
                                    ConsoleWriteFileDetails(entry, fileEntry, isPointReparse);
                                    // The file detail printer is counted as five lines.
                                    pageLineCount += 5;

                                    break;

                                case HashlessFileEntry hashlessFileEntry when entry.Header != null:
                                    // The data-format index is looked up in the header's format
                                    // table. With three formats and an index of 5, the output
                                    // shows "out of range (5)" instead of throwing.
                                    string format = hashlessFileEntry.DataFormatIndex < entry.Header.DataFormats.Length ? entry.Header.DataFormats[hashlessFileEntry.DataFormatIndex] : "out of range";
                                    Console.WriteLine("               scanned size = {0}, item id = {1}, format = {2} ({3})", hashlessFileEntry.ScannedSize, hashlessFileEntry.ItemId, format, hashlessFileEntry.DataFormatIndex);
                                    break;

                                case LinkEntry linkEntry:
                                    Console.WriteLine("               Type = {0}", linkEntry.LinkType.GetDescription());
                                    break;
                            }
                            // Extra-map details appear only in verbose mode for file records, but
                            // unconditionally for the meta records above.
                            if (entry.ExtraMap != null)
                            {
                                pageLineCount += DumpExtraMap(entry.ExtraMap, meta);
                            }
                            if (meta)
                            {
                                Console.WriteLine("               start offset = {0}", entry.StartOffset);
                                pageLineCount++;
                            }
                        }
                        // Also dump the files content if that option was provided
                        if (createFiles && !string.IsNullOrWhiteSpace(pathData) && entry.Entry != null)
                        {
                            try
                            {
                                // The same colon replacement and containment check as for folders.
                                // A path outside the target throws, so the catch below reports it
                                // like any other creation error.
                                string fileName = Formatting.CombinePath(targetFolder, pathData.Replace(':', '_'));
                                if (!IsWithinFolder(targetFolder, fileName))
                                {
                                    throw new IOException("The path is outside the target folder");
                                }
                                // Only embedded entries have their bytes written. Every other
                                // entry type leaves an empty file that still gets the entry's
                                // timestamp.
                                using (FileStream outStream = Storage.CreateFile(fileName, 0L))
                                {
                                    if (entry.Entry is EmbeddedFileEntry embeddedFile)
                                    {
                                        outStream.Write(embeddedFile.Data);
                                    }
                                }
                                // The timestamp is set after the using block has closed the
                                // stream, so writing to the stream cannot move it.
                                File.SetLastWriteTimeUtc(fileName, entry.Entry.LastModified);
                            }
                            catch (Exception e)
                            {
                                // Creation errors are reported per file and the dump moves on to
                                // the next entry.
                                Console.WriteLine("Error while creating file {0}: {1}", pathData, e.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tells whether path lies inside folder, or is folder itself. Both are made absolute and
        /// given exactly one trailing separator, so "C:\target2\x" is not inside "C:\target":
        /// "C:\target2\x\" does not start with "C:\target\". An empty folder means the current
        /// directory.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case regardless of the file system's case sensitivity.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prints an indented description of an extra metadata map and returns the number of lines
        /// it wrote, so the caller can add that to its page count.
        /// </summary>
        private static int DumpExtraMap(IndexMap extraMap, bool meta)
        {
            // Starts at one for the summary line that lists every map entry.
            int pageLineCount = 1;
            Console.WriteLine("               extra map = {0}", GetExtraMapInfo(extraMap));
            // Map entries are found by key name ignoring case, and only the first match of each
            // name is used.
            IndexMapEntry basicInfo = extraMap.FirstOrDefault(mapEntry => mapEntry.Key.Name.SameText("WIN32_FILE_BASIC_INFO"));
            // The blob follows the Windows FILE_BASIC_INFO layout: four 8-byte FILETIME values,
            // then a 4-byte attribute field at offset 32, giving the 36-byte minimum.
            if (basicInfo?.Data != null && basicInfo.Data.Length >= 36)
            {
                // The attribute field is cast to FileAttributes, so the flag names print, e.g.
                // "ReadOnly, Archive".
                Console.WriteLine("                   win32 attributes = {0}", (FileAttributes)BitConverter.ToInt32(basicInfo.Data, 32));
                pageLineCount++;
                if (meta)
                {
                    // The four FILETIMEs at offsets 0, 8, 16 and 24 are the creation, last-access,
                    // last-write and change times, printed in round-trip format as UTC.
                    Console.WriteLine("                         created    = {0:O}", DateTime.FromFileTimeUtc(BitConverter.ToInt64(basicInfo.Data, 0)));
                    Console.WriteLine("                         accessed   = {0:O}", DateTime.FromFileTimeUtc(BitConverter.ToInt64(basicInfo.Data, 8)));
                    Console.WriteLine("                         modified   = {0:O}", DateTime.FromFileTimeUtc(BitConverter.ToInt64(basicInfo.Data, 16)));
                    Console.WriteLine("                         changed    = {0:O}", DateTime.FromFileTimeUtc(BitConverter.ToInt64(basicInfo.Data, 24)));
                    pageLineCount += 4;
                }
            }

            // The hard-link id's first eight bytes are read as a little-endian number, and the
            // whole blob is also printed as hex.
            IndexMapEntry hardLinkInfo = extraMap.FirstOrDefault(mapEntry => mapEntry.Key.Name.SameText("WIN32_HARD_LINK_ID"));
            if (hardLinkInfo?.Data != null && hardLinkInfo.Data.Length >= 8)
            {
                Console.WriteLine("                        hardlink id = {0} ({1})", BitConverter.ToUInt64(hardLinkInfo.Data, 0), hardLinkInfo.Data.ToHex());
                pageLineCount++;
            }

            // The reparse blob starts with a 4-byte tag. Its flag bits are described by
            // GetReparseTagDescription.
            IndexMapEntry reparseInfo = extraMap.FirstOrDefault(mapEntry => mapEntry.Key.Name.SameText("WIN32_REPARSE_POINT"));
            byte[] reparseData = reparseInfo?.Data;
            if (reparseData != null)
            {
                uint tag = BitConverter.ToUInt32(reparseData, 0);
                string description = GetReparseTagDescription(tag);
                Console.WriteLine("                   reparse tag = 0x{0:x8}, {1}", tag, description);
                pageLineCount++;
                try
                {
                    // Mount points and symlinks use the REPARSE_DATA_BUFFER layout:
                    // substitute-name offset and length at bytes 8 and 10, print-name offset and
                    // length at 12 and 14. Offsets and byte lengths are relative to the path
                    // buffer.
                    if (tag == 0xA0000003u || tag == 0xA000000Cu)
                    {
                        ushort targetOffset = BitConverter.ToUInt16(reparseData, 8);
                        ushort targetLength = BitConverter.ToUInt16(reparseData, 10);
                        ushort nameOffset = BitConverter.ToUInt16(reparseData, 12);
                        ushort nameLength = BitConverter.ToUInt16(reparseData, 14);
                        // The path buffer starts at byte 16 for mount points. Symlinks have a
                        // 4-byte flags field there, which moves the buffer to byte 20.
                        int dataOffset = 16;
                        if (tag == 0xA000000Cu)
                        {
                            uint symbolicLinkFlags = BitConverter.ToUInt32(reparseData, dataOffset);
                            dataOffset += 4;
                            // Bit 0 of the symlink flags marks a path relative to the link's own
                            // directory.
                            Console.WriteLine("                       symlink = {0}", (symbolicLinkFlags & 0x01) != 0 ? "Relative" : "Absolute");
                            pageLineCount++;
                        }
                        // Names are UTF-16. A substitute name at offset 0 with length 20 in a
                        // symlink is read from bytes 20 to 39, which gives ten characters.
                        Console.WriteLine("                        target = {0}", Encoding.Unicode.GetString(reparseData, dataOffset + targetOffset, targetLength));
                        Console.WriteLine("                          name = {0}", Encoding.Unicode.GetString(reparseData, dataOffset + nameOffset, nameLength));
                        pageLineCount += 2;
                    }
                    else
                    {
                        // Tags without the high bit use the GUID form of the reparse buffer, with
                        // a 16-byte GUID at offset 8.
                        bool isMicrosoft = (tag & 0x80000000u) != 0;
                        if (!isMicrosoft)
                        {
                            var guid = new Guid(reparseData.Range(8, 16));
                            Console.WriteLine("                          guid = {0}", guid);
                            pageLineCount++;
                        }
                        // Other tags are decoded no further, and their raw bytes are shown only in
                        // meta mode.
                        if (meta)
                        {
                            Console.WriteLine("                          data = {0}", reparseData.ToHex());
                            pageLineCount++;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A blob too short for the offsets read above ends up here as a single
                    // reported line instead of aborting the dump.
                    Console.WriteLine("Unable to parse reparse tag: {0}", e.Message);
                    pageLineCount++;
                }
            }
            return pageLineCount;
        }

        /// <summary>
        /// Builds a comma-separated summary with one item per map entry: its name, its data length
        /// (0 when the data is null) and, for reference entries, the reference index.
        /// </summary>
        private static string GetExtraMapInfo(IndexMap extraMap)
        {
            return extraMap.Select(entry => $"{entry.Key.Name} ({entry.Data?.Length ?? 0} bytes){(entry.IsReferenceEntry ? $" (Reference Index = {entry.ReferenceIndex})" : "")}").ToCSV();
        }

        /// <summary>
        /// Appends the meaning of the tag's top four flag bits to its name. For example 0xA000000C
        /// gives "IO_REPARSE_TAG_SYMLINK, Microsoft, Name-Surrogate" and 0x9000001A gives
        /// "IO_REPARSE_TAG_CLOUD, Microsoft, Directory".
        /// </summary>
        private static string GetReparseTagDescription(uint reparseTag)
        {
            string description = GetReparseTagName(reparseTag);
            // The high bit decides between the two ownership labels, so exactly one of them is
            // always appended.
            if ((reparseTag & 0x80000000u) != 0)
            {
                description += ", Microsoft";
            }
            else
            {
                description += ", Non-Microsoft";
            }
            if ((reparseTag & 0x40000000u) != 0)
            {
                description += ", High-Latency";
            }
            if ((reparseTag & 0x20000000u) != 0)
            {
                description += ", Name-Surrogate";
            }
            if ((reparseTag & 0x10000000u) != 0)
            {
                description += ", Directory";
            }
            return description;
        }

        /// <summary>
        /// Maps known Windows reparse tag values to their constant names. Any other value,
        /// including a variant of a listed tag with different flag bits, gives "Unknown".
        /// </summary>
        private static string GetReparseTagName(uint reparseTag)
        {
            switch (reparseTag)
            {
                case 0xA0000003u:
                    return "IO_REPARSE_TAG_MOUNT_POINT";
                case 0xC0000004u:
                    return "IO_REPARSE_TAG_HSM";
                case 0xA000000Cu:
                    return "IO_REPARSE_TAG_SYMLINK";
                case 0x80000006u:
                    return "IO_REPARSE_TAG_HSM2";
                case 0x80000007u:
                    return "IO_REPARSE_TAG_SIS";
                case 0x80000008u:
                    return "IO_REPARSE_TAG_WIM";
                case 0x80000009u:
                    return "IO_REPARSE_TAG_CSV";
                case 0x8000000Au:
                    return "IO_REPARSE_TAG_DFS";
                case 0x80000012u:
                    return "IO_REPARSE_TAG_DFSR";
                case 0x80000013u:
                    return "IO_REPARSE_TAG_DEDUP";
                case 0x80000014u:
                    return "IO_REPARSE_TAG_NFS";
                case 0x80000015u:
                    return "IO_REPARSE_TAG_FILE_PLACEHOLDER";
                case 0x80000017u:
                    return "IO_REPARSE_TAG_WOF";
                case 0x80000018u:
                    return "IO_REPARSE_TAG_WCI";
                case 0x80000019u:
                    return "IO_REPARSE_TAG_GLOBAL_REPARSE";
                case 0x8000001Bu:
                    return "IO_REPARSE_TAG_APPEXECLINK";
                case 0x9000001Au:
                    return "IO_REPARSE_TAG_CLOUD";
                case 0x9000001Cu:
                    return "IO_REPARSE_TAG_GVFS";
            }
            return "Unknown";
        }

        /// <summary>
        /// Command handler for DumpLayout. It prints a layout file's header and mount table and,
        /// when present, its feature list, parameters and raw JSON detail. Either a ready data key
        /// or a user password is enough to open the file.
        /// </summary>
        private static void DumpLayout(CommandLineContext context, string userKey, byte[] dataKey)
        {
            if (context.IsParameterTrue("?") || context.IsParameterTrue("-help"))
            {
                Console.WriteLine("Dumps the contents of a backup layout file.");
                Console.WriteLine("Usage: DumpLayout -File=pathToLayoutFile -Key=encryptionKey");
                return;
            }

            var layoutFileName = context.Parameters["File"];
            if (!File.Exists(layoutFileName))
            {
                Console.WriteLine("Backup layout file required, e.g. -File=D:\\20140820090947.layout");
                return;
            }

            // Either key source is enough. Both may be given, and both are passed to the layout.
            if (dataKey == null && userKey == null)
            {
                Console.WriteLine("Encryption key required, e.g. -Key=password");
                return;
            }

            // The password is hashed exactly as DumpBackupIndex hashes it before opening a layout,
            // so the same -Key works for both commands.
            byte[] userDataKey = userKey?.ToUtf8().ToSHA256Hash();
            var layout = new BackupLayout(layoutFileName, userDataKey, dataKey);

            Console.WriteLine("Backup layout:");
            Console.WriteLine("    Version           = {0}", layout.Version);
            Console.WriteLine("    Account           = {0}", layout.AccountGuid);
            Console.WriteLine("    Date              = {0}", layout.BackupDate.ToString("u"));
            Console.WriteLine("    Case Sensitive    = {0}", layout.CaseSensitive);
            Console.WriteLine("    Key Table Entries = {0}", layout.KeyTable.Count);
            Console.WriteLine("    Mount Points      = {0}", layout.MountTable.Count);

            // Mount points are numbered by their position in the mount table, starting at 0.
            for (int i = 0; i < layout.MountTable.Count; i++)
            {
                MountTableEntry mountEntry = layout.MountTable[i];
                Console.WriteLine();
                Console.WriteLine("    Mount Point {0}:", i);
                Console.WriteLine("             Type     = {0}", mountEntry.MountType);
                Console.WriteLine("             Index ID = {0}", mountEntry.IndexId);
                // Path elements are joined with backslashes whatever the platform, so the output
                // reads like a Windows path.
                Console.WriteLine("             Path     = {0}", string.Join("\\", mountEntry.PathElements));
                foreach (var item in mountEntry.Statistics)
                {
                    // Statistic names are right-aligned to 21 characters to line up under the
                    // indented labels above.
                    Console.WriteLine($"{item.Key,21} = {item.Value}");
                }
            }

            var backupDetail = layout.BackupLayoutDetail;
            if (!layout.Detail.IsNullOrEmpty()) // layouts before the features detail version carry none
            {
                foreach (var feature in backupDetail.GetFeatures())
                {
                    Console.WriteLine();
                    // Missing licence numbers, counts and sizes print as "null", and present ones
                    // are formatted by QuantStr.
                    Console.WriteLine("    Feature {0}:", (feature.LicenceNr.HasValue ? Formatting.QuantStr(feature.LicenceNr.Value) : null) ?? "null");
                    Console.WriteLine("             Client Code    = {0}", feature.ClientCode);
                    Console.WriteLine("             Selected Count = {0}", (feature.SelectedCount.HasValue ? Formatting.QuantStr(feature.SelectedCount.Value) : null) ?? "null");
                    Console.WriteLine("             Selected Size  = {0}", (feature.SelectedSize.HasValue ? Formatting.QuantStr(feature.SelectedSize.Value) : null) ?? "null");
                }
                // The parameter block is printed only when the dictionary exists and has entries.
                System.Collections.Generic.Dictionary<string, string> parameters = backupDetail.ParamsDictionary;
                if (parameters?.Count > 0)
                {
                    Console.WriteLine();
                    Console.WriteLine("    {0} Parameters:", parameters.Count);
                    foreach (var item in parameters)
                    {
                        Console.WriteLine($"{item.Key,21} = {item.Value}");
                    }
                }
                Console.WriteLine();
                Console.WriteLine("    JSON Details:");
                // The detail text is parsed and written back out, which prints it as indented
                // JSON.
                Console.WriteLine(JToken.Parse(layout.Detail).ToString());
            }
        }
    }
}
