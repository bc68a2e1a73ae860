/*
 * Keeps a backup index in memory as five typed entry lists and reads and writes the client index
 * format. GetStreamForClientFile peels off a file's encryption and compression.
 * GetEntriesFromClientStream then checks the signature and version, and either a legacy reader
 * (below version 8) or a v8+ reader lazily yields one reused IndexMetaEntry per record. Instance
 * lookups binary search lists that are sorted on demand; each list has a sort-key field, and a
 * combined path-hash list is discarded by Add and Clear. SaveToClientStream writes only the pre-v8
 * layout, and a node offsets file maps folder node ids to listing offsets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.GCUtils;
using Renvinex.Utilities.Settings;
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Streams;
using Garmevan.StoragePlatform.Indexing.Gen2;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Properties;
using BackupInfo = Garmevan.StoragePlatform.Indexing.BackupInfo;
using FileInformation = Renvinex.Utilities.FileSystem.FileInformation;
using ReturnDirectories = Renvinex.Utilities.FileSystem.ReturnDirectories;
using CollectionExtensions = Renvinex.Utilities.Collections.Extensions;

namespace Garmevan.StoragePlatform.Indexing
{
    /// <summary>
    /// The instance side holds the lists and their sort state. The static side streams entries
    /// straight from files and streams without building an instance. Dispose only empties the
    /// lists.
    /// </summary>
    public sealed class Index : IDisposable
    {
        #region Constants

        /// <summary>
        /// Max(ClientIndexVersion)
        /// </summary>
        public static readonly int MAX_CLIENT_INDEX_VERSION =
            AppDotConfig.GetAppSetting("LatestClientIndexVersion", 11);

        /// <summary>
        /// The client index's file signature
        /// </summary>
        public const long CLIENT_FILE_SIGNATURE = 4698746762377697802L;

        /// <summary>
        /// Gen3 node index file signature
        /// </summary>
        public const long NODE_INDEX_SIGNATURE = 4698742385806023178L;

        /// <summary>
        /// Four-byte value that opens pre-v8 streams and is always followed by a one-byte version.
        /// SaveToClientStream writes it for every version it supports, while v8+ streams put the
        /// version number itself in its place.
        /// </summary>
        private const int LEGACY_CLIENT_STREAM_SIGNATURE = 8828222;

        /// <summary>
        /// Sum of the Int64 signature, Int32 version and Guid that CreateNodeIndexFile writes (8 +
        /// 4 + 16); offset slots of eight bytes per node id follow it.
        /// </summary>
        public const int NODE_INDEX_HEADER_OFFSET = 28;

        /// <summary>
        /// Readers accept 1 to 4 and 8 up to MAX_CLIENT_INDEX_VERSION; 0 and 5 to 7 reach no reader
        /// and are rejected with InvalidDataException. INDEX_VERSION_INIT tells SaveToClientStream
        /// to take the version from the first entry.
        /// </summary>
        public const int INDEX_VERSION_INIT = 0;
        public const int INDEX_VERSION_V1 = 1;
        public const int INDEX_VERSION_V2 = 2;
        public const int INDEX_VERSION_V3 = 3;
        public const int INDEX_VERSION_V4 = 4;
        /// <summary>
        /// Dividing line between the two formats: lower versions go to the legacy reader, while
        /// this and higher carry an IndexHeader and cannot be written by SaveToClientStream.
        /// </summary>
        public const int INDEX_VERSION_ESE = 8;
        public const int INDEX_VERSION_CHANGETIME = 9;
        public const int INDEX_VERSION_LARGE_MAP_ENTRIES = 10;
        public const int INDEX_VERSION_ADDED_ENTRY_STATE = 11;

        #endregion Constants

        /// <summary>
        /// Each list holds one entry kind. File lists are binary searched by data hash and the
        /// directory and inline-item lists by path hash, so each must be sorted to match before a
        /// lookup.
        /// </summary>
        private readonly List<DirectoryEntry> directories = new List<DirectoryEntry>();

        private readonly List<FullFileEntry> fullFiles = new List<FullFileEntry>();

        private readonly List<InlineItemEntry> inlineItems = new List<InlineItemEntry>();

        private readonly List<UnchangedFileEntry> linkFiles = new List<UnchangedFileEntry>();

        private readonly List<PatchFileEntry> patchFiles = new List<PatchFileEntry>();

        /// <summary>
        /// Remember which key each list is currently sorted by. Add and Clear reset a list's key to
        /// Unsorted and the Sort helpers set it, so a list already in order is not sorted again.
        /// </summary>
        private EntrySortKey directoriesSortKey;
        private EntrySortKey fullFilesSortKey;
        private EntrySortKey inlineItemsSortKey;
        private EntrySortKey linkFilesSortKey;
        private EntrySortKey patchFilesSortKey;

        /// <summary>
        /// Combined list of full, patch and unchanged entries in path-hash order; null means it
        /// must be rebuilt before the next path lookup.
        /// </summary>
        private List<IndexEntry> pathHashIndex;

        /// <summary>
        /// These hand out the live lists, not copies.
        /// </summary>
        public List<DirectoryEntry> Directories => directories;
        public List<InlineItemEntry> InlineItems => inlineItems;
        public List<FullFileEntry> FullFiles => fullFiles;
        public List<UnchangedFileEntry> LinkFiles => linkFiles;
        public List<PatchFileEntry> PatchFiles => patchFiles;

        /// <summary>
        /// Worked counts: 3 full, 2 patch, 4 unchanged, 1 directory and no inline items give
        /// PhysicalFileCount 5, LogicalFileCount 9 and Count 10.
        /// </summary>
        public int PhysicalFileCount => fullFiles.Count + patchFiles.Count;
        public int LogicalFileCount => fullFiles.Count + patchFiles.Count + linkFiles.Count;
        public int Count => fullFiles.Count + patchFiles.Count + linkFiles.Count + directories.Count + inlineItems.Count;
        /// <summary>
        /// Set from the first record on load and reset to 2 by Clear. SaveToClientFile stamps it on
        /// every entry it writes, so it decides the output file's version.
        /// </summary>
        public Byte Version { get; set; }

        /// <summary>
        /// Leaves Version at 0 and every list empty and Unsorted until entries are added or loaded.
        /// </summary>
        public Index()
        {
        }

        /// <summary>
        /// Arguments are checked before anything is opened. onProgress may be null, as
        /// GetStreamForClientFile wraps the stream only when a callback is given.
        /// </summary>
        public Index(string path, byte[] encryptionKey, Action<long, long> onProgress)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (encryptionKey == null) throw new ArgumentNullException("encryptionKey");

            LoadFromClientFile(path, encryptionKey, onProgress);
        }

        /// <summary>
        /// Lazy iterator over the live lists: full files first, then patch files. Adding entries
        /// while it runs makes the List&lt;T&gt; enumeration throw InvalidOperationException.
        /// </summary>
        public IEnumerable<PhysicalFileEntry> GetPhysicalFiles()
        {
            foreach (FullFileEntry entry in fullFiles)
                yield return entry;
            foreach (PatchFileEntry entry in patchFiles)
                yield return entry;
        }

        /// <summary>
        /// Same lazy pattern, yielding full, patch and unchanged entries in that order, each list
        /// in whatever order it currently holds; a lookup in between may have re-sorted them.
        /// </summary>
        public IEnumerable<LogicalFileEntry> GetLogicalFiles()
        {
            foreach (FullFileEntry entry in fullFiles)
                yield return entry;
            foreach (PatchFileEntry entry in patchFiles)
                yield return entry;
            foreach (UnchangedFileEntry entry in linkFiles)
                yield return entry;
        }

        /// <summary>
        /// Yields patch then unchanged entries, leaving out full files.
        /// </summary>
        public IEnumerable<LogicalFileEntry> GetPatchAndLinkFiles()
        {
            foreach (PatchFileEntry entry in patchFiles)
                yield return entry;
            foreach (UnchangedFileEntry entry in linkFiles)
                yield return entry;
        }

        /// <summary>
        /// A hash found in no file list gives null. Each entry is compared by its Thumbprint.Hash,
        /// so the lists' sort order must agree with that comparison for the binary search to land.
        /// </summary>
        public LogicalFileEntry FindEntryByDataHash(byte[] dataHash)
        {
            if (dataHash == null) throw new ArgumentNullException("dataHash");
            if (dataHash.Length != 16) throw new ArgumentOutOfRangeException("dataHash", Resources.Invalid_DataHash_length);

            // Lookups binary search the lists, so every list must be sorted by the matching key
            // first.
            Sort();

            // Full files are searched before patch and unchanged files, so a hash present in
            // several lists returns the full file.
            LogicalFileEntry entry = FindByDataHash(fullFiles, dataHash);
            if (entry == null)
            {
                entry = FindByDataHash(patchFiles, dataHash);
                if (entry == null)
                {
                    entry = FindByDataHash(linkFiles, dataHash);
                }
            }
            return entry;
        }

        /// <summary>
        /// Searches the same three lists in the same order as FindEntryByDataHash, but compares the
        /// whole thumbprint bytes instead of the hash part.
        /// </summary>
        public LogicalFileEntry FindEntryByThumbprint(Thumbprint thumbprint)
        {
            Sort();

            LogicalFileEntry entry = FindByThumbprint(fullFiles, thumbprint.Value);
            if (entry == null)
            {
                entry = FindByThumbprint(patchFiles, thumbprint.Value);
                if (entry == null)
                {
                    entry = FindByThumbprint(linkFiles, thumbprint.Value);
                }
            }
            return entry;
        }

        /// <summary>
        /// Directory and inline-item lists are searched in their own path-hash order. File entries
        /// are reached through the combined path-hash list, which is built only when the first two
        /// searches miss. Null means no entry has the hash.
        /// </summary>
        public IndexEntry FindEntryByPathHash(byte[] pathHash)
        {
            if (pathHash == null) throw new ArgumentNullException(nameof(pathHash));
            if (pathHash.Length != 16) throw new ArgumentOutOfRangeException(nameof(pathHash), Resources.Invalid_Path_Hash_length);

            SortDirectories();
            SortInlineItems();

            IndexEntry entry = FindByPathHash(directories, pathHash);
            if (entry == null)
            {
                entry = FindByPathHash(inlineItems, pathHash);
                if (entry == null)
                {
                    ValidatePathHashIndex();
                    entry = FindByPathHash(pathHashIndex, pathHash);
                }
            }
            return entry;
        }

        private void ValidatePathHashIndex()
        {
            // Built once and reused until InvalidatePathHashIndex sets the field back to null.
            if (pathHashIndex != null) return;
            pathHashIndex = new List<IndexEntry>(fullFiles.Count + patchFiles.Count + linkFiles.Count);
            // With no files there is nothing to sort, and the empty list is kept so the index is
            // not rebuilt each lookup.
            if (pathHashIndex.Capacity == 0) return; //Nothing to search

            foreach (FullFileEntry entry in fullFiles) pathHashIndex.Add(entry);
            foreach (PatchFileEntry entry in patchFiles) pathHashIndex.Add(entry);
            foreach (UnchangedFileEntry entry in linkFiles) pathHashIndex.Add(entry);

            // Any entry serves as the comparer; this list is ordered by path hash, unlike the file
            // lists, which are ordered by data hash.
            pathHashIndex.Sort(pathHashIndex[0]);
        }

        /// <summary>
        /// Drops the combined list so the next path-hash lookup rebuilds it; when the field is
        /// already null there is nothing to do.
        /// </summary>
        private void InvalidatePathHashIndex()
        {
            if (pathHashIndex == null) return;

            pathHashIndex.Clear();
            pathHashIndex = null;
        }

        /// <summary>
        /// Adding marks the affected list unsorted and drops the path hash index, so it is rebuilt
        /// on the next lookup by path.
        /// </summary>
        public void Add(IndexEntry entry)
        {
            InvalidatePathHashIndex();
            // The entry's declared EntryType picks the list, and the cast then requires the
            // matching class. An entry whose type disagrees with its class throws
            // InvalidCastException, and a null entry throws at the EntryType read; either way the
            // path index has already been dropped.
            switch (entry.EntryType)
            {
                case IndexEntryType.FullFile:
                    fullFiles.Add((FullFileEntry)entry);
                    fullFilesSortKey = EntrySortKey.Unsorted;
                    break;
                case IndexEntryType.PatchFile:
                    patchFiles.Add((PatchFileEntry)entry);
                    patchFilesSortKey = EntrySortKey.Unsorted;
                    break;
                case IndexEntryType.Unchanged:
                    linkFiles.Add((UnchangedFileEntry)entry);
                    linkFilesSortKey = EntrySortKey.Unsorted;
                    break;
                case IndexEntryType.Directory:
                    directories.Add((DirectoryEntry)entry);
                    directoriesSortKey = EntrySortKey.Unsorted;
                    break;
                case IndexEntryType.InlineItem:
                    inlineItems.Add((InlineItemEntry)entry);
                    inlineItemsSortKey = EntrySortKey.Unsorted;
                    break;
                // Terminator entries are accepted but not stored.
                case IndexEntryType.Terminator:
                    break;
                // Any other type value throws ArgumentOutOfRangeException without a parameter
                // name.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Appends only full-file entries, in the order the sequence yields them; only the
        /// full-file list becomes Unsorted.
        /// </summary>
        public void Add(IEnumerable<FullFileEntry> entries)
        {
            InvalidatePathHashIndex();
            fullFiles.AddRange(entries);
            fullFilesSortKey = EntrySortKey.Unsorted;
        }

        /// <summary>
        /// Dispose calls this too, so a disposed index is simply empty and can be filled again.
        /// </summary>
        public void Clear()
        {
            InvalidatePathHashIndex();

            // A cleared index defaults to version 2, the format used when nothing else sets it.
            Version = INDEX_VERSION_V2;

            fullFilesSortKey = EntrySortKey.Unsorted;
            fullFiles.Clear();

            patchFilesSortKey = EntrySortKey.Unsorted;
            patchFiles.Clear();

            linkFilesSortKey = EntrySortKey.Unsorted;
            linkFiles.Clear();

            directoriesSortKey = EntrySortKey.Unsorted;
            directories.Clear();

            inlineItemsSortKey = EntrySortKey.Unsorted;
            inlineItems.Clear();
        }

        /// <summary>
        /// Brings all five lists into lookup order; each helper skips a list that is empty or
        /// already sorted by its key.
        /// </summary>
        private void Sort()
        {
            SortFullFiles();
            SortPatchFiles();
            SortLinkFiles();
            SortDirectories();
            SortInlineItems();
        }

        /// <summary>
        /// The Count check also guards fullFiles[0], which would throw on an empty list; the first
        /// entry only supplies the comparer. The four helpers below repeat this pattern.
        /// </summary>
        private void SortFullFiles()
        {
            if (fullFilesSortKey != EntrySortKey.DataHash && fullFiles.Count > 0)
            {
                fullFiles.Sort(fullFiles[0]);
                fullFilesSortKey = EntrySortKey.DataHash;
            }
        }

        private void SortPatchFiles()
        {
            if (patchFilesSortKey != EntrySortKey.DataHash && patchFiles.Count > 0)
            {
                patchFiles.Sort(patchFiles[0]);
                patchFilesSortKey = EntrySortKey.DataHash;
            }
        }

        private void SortLinkFiles()
        {
            if (linkFilesSortKey != EntrySortKey.DataHash && linkFiles.Count > 0)
            {
                linkFiles.Sort(linkFiles[0]);
                linkFilesSortKey = EntrySortKey.DataHash;
            }
        }

        /// <summary>
        /// Directory and inline-item lists are keyed by path hash, unlike the file lists, so
        /// FindEntryByPathHash can search them directly.
        /// </summary>
        private void SortDirectories()
        {
            if (directoriesSortKey != EntrySortKey.PathHash && directories.Count > 0)
            {
                directories.Sort(directories[0]);
                directoriesSortKey = EntrySortKey.PathHash;
            }
        }

        private void SortInlineItems()
        {
            if (inlineItemsSortKey != EntrySortKey.PathHash && inlineItems.Count > 0)
            {
                inlineItems.Sort(inlineItems[0]);
                inlineItemsSortKey = EntrySortKey.PathHash;
            }
        }

        /// <summary>
        /// Expects a stream already decoded, as GetStreamForClientFile returns it, positioned at
        /// the Int32 signature. No filter list is applied, and the lists are sorted afterwards.
        /// </summary>
        public void LoadFromClientStream(Stream stream)
        {
            LoadFromClientStream(stream, null, false);
        }

        /// <summary>
        /// Replaces the index contents with the stream's records. errorList hides matching path
        /// hashes but reaches only the legacy reader, so it has no effect on v8+ streams.
        /// suppressSorting leaves the lists Unsorted, so the first lookup sorts them instead.
        /// </summary>
        [SuppressMessage("ReSharper", "ReturnValueOfPureMethodIsNotUsed", Justification = "Clear() isn't pure.")]
        [SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery", Justification = "Would make debugging harder.")]
        private void LoadFromClientStream(Stream stream, List<byte[]> errorList, bool suppressSorting)
        {
            // Clear resets Version to 2; a stream that yields no records leaves it there.
            Clear();
            bool firstLoad = true;

            // A null layout and an empty guid mean no erasure filtering. Path hashes are
            // requested, as the filter list and path lookups need them, while path data is not.
            foreach (IndexMetaEntry metaEntry in GetEntriesFromClientStream(stream, null, Guid.Empty, errorList, true, false))
            {
                if (firstLoad)
                {
                    firstLoad = false;
                    // The version of the first entry read stands for the whole index.
                    Version = metaEntry.Version;
                }

                IndexEntry entry = metaEntry.Entry;

                // Header, listing and footer records carry no entry and are skipped.
                if (entry == null) continue;

                // Any other entry type, including Terminator, stops the load with
                // InvalidDataException and leaves the records read so far in the lists.
                switch (entry.EntryType)
                {
                    case IndexEntryType.FullFile:
                        fullFiles.Add((FullFileEntry)entry);
                        break;
                    case IndexEntryType.PatchFile:
                        patchFiles.Add((PatchFileEntry)entry);
                        break;
                    case IndexEntryType.Unchanged:
                        linkFiles.Add((UnchangedFileEntry)entry);
                        break;
                    case IndexEntryType.Directory:
                        directories.Add((DirectoryEntry)entry);
                        break;
                    case IndexEntryType.InlineItem:
                        inlineItems.Add((InlineItemEntry)entry);
                        break;
                    default:
                        throw new InvalidDataException(Resources.Unknown_client_index_entry_type);
                }
            }

            // Loading bypasses Add, so the sort keys still hold the Unsorted values that Clear
            // set; sorting here settles them.
            if (!suppressSorting) Sort();
        }

        /// <summary>
        /// The .filter list found next to the file hides entries, which takes effect for pre-v8
        /// files only. The stream is closed when loading ends, even on failure.
        /// </summary>
        public void LoadFromClientFile(string path, byte[] encryptionKey, Action<long, long> onProgress)
        {
            using (Stream inputStream = GetStreamForClientFile(path, encryptionKey, onProgress))
            {
                LoadFromClientStream(inputStream, GetErrorListForClientFile(path), false);
            }
        }

        /// <summary>
        /// Reading is lazy: oldPath is opened and parsed only while SaveToClientStream pulls
        /// entries, so both files stay open during the write. The first selector call sorts the
        /// path-keyed lists and builds the path-hash index, and later calls reuse them.
        /// </summary>
        public void SaveToClientFile(string oldPath, string newPath, byte[] encryptionKey, Action<long, long> onProgress)
        {
            // Each stored entry is replaced by the in-memory entry with the same path hash, and
            // entries not present here are dropped; the output is then written with the version of
            // the first kept entry.
            IEnumerable<IndexMetaEntry> metaEntries = GetEntriesFromClientIndex(oldPath, encryptionKey, true, true, true, false, metaEntry =>
            {
                // Records without an entry (header, listing and footer) and entries with no
                // in-memory match both return false and are left out of the output.
                if (metaEntry.Entry != null)
                {
                    IndexEntry entry = FindEntryByPathHash(metaEntry.Entry.PathHash);
                    if (entry != null)
                    {
                        metaEntry.Entry = entry;
                        // Every kept record carries this index's Version and 0 is passed to
                        // SaveToClientStream, so the output is written in Version. A Version of 8
                        // or more makes SaveToClientStream throw after the signature and version
                        // byte are written.
                        metaEntry.Version = Version;
                        return true;
                    }
                }
                return false;
            }, onProgress);

            // Layers are stacked so data is compressed, then encrypted, then written; the order
            // must mirror how the legacy branch of GetStreamForClientFile decrypts before
            // decompressing.
            using (Stream outputStream = Storage.CreateFile(newPath)
                                                   .EncryptWithAesCBC(encryptionKey)
                                                   .Buffer()
                                                   .Compress()
                                                   .Buffer())
            {
                // Version 0 lets SaveToClientStream take the version from the first kept record.
                // If no record is kept, it falls back to version 2 and writes just the header and
                // trailer.
                SaveToClientStream(metaEntries, 0, outputStream);
            }
        }

        /// <summary>
        /// A missing path or layout fails at the call, but the index is opened only when
        /// enumeration starts. Only Entry records holding a directory pass; ListingStart records,
        /// which can also carry a directory, are excluded by the record-type check.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetFoldersFromClientIndex(string path, byte[] encryptionKey)
        {
            return GetEntriesFromClientIndex(path, encryptionKey, true, true, false, false, 
                metaEntry => metaEntry.EntryType == MetaEntryType.Entry && metaEntry.Entry != null && metaEntry.Entry.EntryType == IndexEntryType.Directory);
        }

        /// <summary>
        /// A null parentFolder throws NullReferenceException at TrimEnd. The match uses string ==,
        /// which is ordinal and case-sensitive, so "C:\docs" does not select entries whose parent
        /// is "C:\Docs".
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetFilesFromClientIndex(string path, byte[] encryptionKey, string parentFolder)
        {
            // Trailing separators are removed, a drive's too ("C:\" -> "C:"), so that the folder
            // matches what GetDirectoryNameAnyPlatform returns for the files in it.
            parentFolder = parentFolder.TrimEnd(Storage.PathSeparators);

            return GetEntriesFromClientIndex(path, encryptionKey, true, true, false, false,
                                             delegate (IndexMetaEntry metaEntry)
                                             {
                                                 // Records with no entry and directory entries are
                                                 // rejected; every other entry is compared by its
                                                 // parent folder.
                                                 if (metaEntry.Entry == null || metaEntry.Entry.EntryType == IndexEntryType.Directory) return false;
                                                 string pathData = metaEntry.PathData;
                                                 string parent = pathData.GetDirectoryNameAnyPlatform();
                                                 return parent == parentFolder;
                                             });
        }

        /// <summary>
        /// A null or empty parentFolder returns every LogicalFileEntry. With localizeSeparators
        /// set, the entry's parent is localized the same way as the requested folder before
        /// comparing; otherwise the raw parent must equal the localized folder.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetFilesFromClientIndex(string path, byte[] encryptionKey, string parentFolder, bool localizeSeparators)
        {
            if (parentFolder != null) parentFolder = parentFolder.TrimEnd(Storage.PathSeparators).LocalizeSeparators();

            return GetEntriesFromClientIndex(path, encryptionKey, true, true, false, false,
                                             delegate (IndexMetaEntry metaEntry)
                                             {
                                                 LogicalFileEntry entry = metaEntry.Entry as LogicalFileEntry;
                                                 if (entry == null) return false;
                                                 if (Formatting.IsNullOrEmpty(parentFolder)) return true;
                                                 string pathData = metaEntry.PathData;
                                                 string parent = pathData.GetDirectoryNameAnyPlatform();
                                                 return parentFolder == (localizeSeparators ? parent.LocalizeSeparators() : parent);
                                             });
        }

        /// <summary>
        /// Returns the v8+ IndexHeader, or null for versions 1 to 4; for 3 and 4 the backup set
        /// table is read but not returned. No progress is reported, and the stream is closed on
        /// return.
        /// </summary>
        public static IndexHeader GetIndexHeader(string indexPath, byte[] encryptionKey)
        {
            using (Stream inputStream = GetStreamForClientFile(indexPath, encryptionKey))
            {
                byte version;
                // Same signature test as GetEntriesFromClientStream: a value from 8 to
                // MAX_CLIENT_INDEX_VERSION is the version, the legacy signature is followed by a
                // version byte, and anything else throws.
                int sig = inputStream.ReadInt32();
                // Pre-v8 versions give a null header since they have none.
                if (sig >= 8 && sig <= MAX_CLIENT_INDEX_VERSION)
                {
                    version = (byte) sig;
                }
                else if (sig == LEGACY_CLIENT_STREAM_SIGNATURE)
                {
                    version = inputStream.ReadUInt8();
                }
                else
                {
                    throw new InvalidDataException(Resources.Invalid_index_file_signature);
                }

                BackupSetInfo[] allBackupSets;

                IndexHeader header = null;

                // The buffer is returned in finally so a bad header does not leak pooled memory.
                byte[] scratchBuffer = BufferManager.TakeBuffer(131072);
                try
                {
                    switch (version)
                    {
                        case INDEX_VERSION_V1:
                        case INDEX_VERSION_V2:
                            break;
                        case INDEX_VERSION_V3:
                        case INDEX_VERSION_V4:
                        {
                            // Backup set table: a one-byte count (at most 255), then for each set
                            // a one-byte index, a 16-byte guid and a string prefixed by a one-byte
                            // length.
                            byte backupSetCount = inputStream.ReadUInt8();
                            allBackupSets = new BackupSetInfo[backupSetCount];

                            byte[] buffer = new byte[16];
                            for (int index = 0; index < backupSetCount; ++index)
                            {
                                var indexBackupSet = inputStream.ReadUInt8();
                                inputStream.ReadBuffer(buffer);
                                string description = inputStream.ReadString(inputStream.ReadUInt8());
                                allBackupSets[index] = new BackupSetInfo(new Guid(buffer), indexBackupSet, description);
                            }
                            break;
                        }
                        case INDEX_VERSION_ESE:
                        case INDEX_VERSION_CHANGETIME:
                        case INDEX_VERSION_LARGE_MAP_ENTRIES:
                        case INDEX_VERSION_ADDED_ENTRY_STATE:
                        {
                            header = new IndexHeader();
                            // leaveOpen keeps inputStream alive for the outer using. The counted
                            // byte total is not needed here, unlike in ReadIndexHeaderFromStream.
                            using (var byteCounterStream = new ByteCounterStream(
                                inputStream,
                                leaveOpen: true))
                            {
                                header.LoadFromStream(byteCounterStream, scratchBuffer);
                            }
                            break;
                        }
                        default:
                            throw new InvalidDataException(Resources.Invalid_index_file_version_x.FormatWith(version));
                    }
                }
                finally
                {
                    BufferManager.ReturnBuffer(scratchBuffer);
                }

                return header;
            }
        }

        /// <summary>
        /// The entries of a client index stream that has no backup layout (a single-mount or older
        /// index), as an index file under a Backups folder is read.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(Stream stream)
        {
            // No layout and an empty index guid, so no erasure filter applies. The signature and
            // version are read as soon as this is called.
            return GetEntriesFromClientStream(stream, null, Guid.Empty);
        }

        /// <summary>
        /// The id is parsed before anything is read, so an invalid or null string throws
        /// ArgumentException even when no layout is given.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(Stream stream, BackupLayout layout, string indexId, List<byte[]> errorList = null, bool needPathHash = true, bool needPathData = false, bool needExtraData = false, Func<IndexMetaEntry, bool> selector = null, bool includeNodeEnds = false)
        {
            Guid indexGuid;
            if (!Guid.TryParse(indexId, out indexGuid)) throw new ArgumentException("Index Id is not a valid GUID: " + indexId, "indexId");

            byte version;
            return GetEntriesFromClientStream(
                stream, layout, indexGuid, out version, errorList, needPathHash, needPathData, needExtraData, selector,
                includeNodeEnds, false, null);
        }

        /// <summary>
        /// Same as the out-version overload below, discarding the version it reports.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(
            Stream stream, 
            BackupLayout layout, 
            Guid indexId, 
            List<byte[]> errorList = null, 
            bool needPathHash = true, 
            bool needPathData = false, 
            bool needExtraData = false, 
            Func<IndexMetaEntry, bool> selector = null, 
            bool includeNodeEnds = false,
            bool includeErasedItems = false, 
            Guid? erasureGuid = null)
        {
            byte version;
            return GetEntriesFromClientStream(
                stream, layout, indexId, out version, errorList, needPathHash, needPathData, needExtraData, selector,
                includeNodeEnds, includeErasedItems, erasureGuid);
        }

        /// <summary>
        /// String-id variant that also reports the version. Erased items stay hidden, and no
        /// erasure guid is given.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(Stream stream, BackupLayout layout, string indexId, out byte version, List<byte[]> errorList = null, bool needPathHash = true, bool needPathData = false, bool needExtraData = false, Func<IndexMetaEntry, bool> selector = null, bool includeNodeEnds = false)
        {
            Guid indexGuid;
            if (!Guid.TryParse(indexId, out indexGuid)) throw new ArgumentException("Index Id is not a valid GUID: " + indexId, "indexId");

            return GetEntriesFromClientStream(
                stream, layout, indexGuid, out version, errorList, needPathHash, needPathData, needExtraData, selector,
                includeNodeEnds, false, null);
        }

        /// <summary>
        /// This method is not an iterator itself. The signature and version are read and checked
        /// when it is called, so version is set, and a bad signature throws, before enumeration
        /// begins. Everything after that runs lazily in GetIndexMetaEntries. The stream must sit at
        /// the start of the decoded index data.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(
            Stream stream, 
            BackupLayout layout, 
            Guid indexId, 
            out byte version, 
            List<byte[]> errorList = null, 
            bool needPathHash = true, 
            bool needPathData = false, 
            bool needExtraData = false, 
            Func<IndexMetaEntry, bool> selector = null, 
            bool includeNodeEnds = false,
            bool includeErasedItems = false,
            Guid? erasureGuid = null)
        {
            // bytesRead counts from the signature, so every reported offset assumes the signature
            // was at offset 0. It is 4 after the Int32, or 5 when the legacy version byte follows.
            int sig = stream.ReadInt32();
            long bytesRead = 4L;
            // Values 8 up to the configured maximum are newer formats whose version is the
            // signature itself; older streams write a fixed signature followed by a version byte,
            // costing one more byte.
            if (sig >= 8 && sig <= MAX_CLIENT_INDEX_VERSION)
            {
                version = (byte)sig;
            }
            else if (sig == LEGACY_CLIENT_STREAM_SIGNATURE)
            {
                version = stream.ReadUInt8();
                ++bytesRead;
            }
            else
            {
                throw new InvalidDataException(Resources.Invalid_index_file_signature);
            }

            return GetIndexMetaEntries(
                stream,
                layout,
                indexId,
                version,
                errorList,
                needPathHash,
                needPathData,
                needExtraData,
                selector,
                includeNodeEnds,
                includeErasedItems,
                erasureGuid,
                bytesRead);
        }

        /// <summary>
        /// Being an iterator, this takes the scratch buffer and reads the header only on the first
        /// MoveNext. It reads the version-specific header and seeds the shared IndexMetaEntry with
        /// the backup sets, header and need flags. It then forwards records from the reader chosen
        /// by version.
        /// </summary>
        private static IEnumerable<IndexMetaEntry> GetIndexMetaEntries(
            Stream stream,
            BackupLayout layout,
            Guid indexId,
            byte version,
            List<byte[]> errorList,
            bool needPathHash,
            bool needPathData,
            bool needExtraData,
            Func<IndexMetaEntry, bool> selector,
            bool includeNodeEnds,
            bool includeErasedItems,
            Guid? erasureGuid,
            long bytesRead)
        {
            BackupSetInfo[] allBackupSets = null;
            IndexHeader header = null;
            byte[] scratchBuffer = BufferManager.TakeBuffer(131072);

            try
            {
                // Offset is captured before the header is read, so the first meta entry's
                // StartOffset is the header position while later offsets count the header bytes.
                long offset = bytesRead;

                // Same header layouts as GetIndexHeader; for v8+ the backup sets come from the
                // header instead of a separate table.
                switch (version)
                {
                    case INDEX_VERSION_V1:
                    case INDEX_VERSION_V2:
                        break;
                    case INDEX_VERSION_V3:
                    case INDEX_VERSION_V4:
                    {
                        byte backupSetCount = stream.ReadUInt8();
                        allBackupSets = new BackupSetInfo[backupSetCount];

                        byte[] buffer = new byte[16];
                        for (int index = 0; index < backupSetCount; ++index)
                        {
                            var indexBackupSet = stream.ReadUInt8();
                            stream.ReadBuffer(buffer);
                            string description = stream.ReadString(stream.ReadUInt8());
                            allBackupSets[index] = new BackupSetInfo(new Guid(buffer), indexBackupSet, description);
                        }
                        break;
                    }
                    case INDEX_VERSION_ESE:
                    case INDEX_VERSION_CHANGETIME:
                    case INDEX_VERSION_LARGE_MAP_ENTRIES:
                    case INDEX_VERSION_ADDED_ENTRY_STATE:
                    {
                        // Adds the header's length to bytesRead, so the v8+ reader's offsets keep
                        // counting from the start of the stream.
                        header = ReadIndexHeaderFromStream(stream, scratchBuffer, ref bytesRead);
                        allBackupSets = header.BackupSetInfos;
                        break;
                    }
                    default:
                        throw new InvalidDataException(Resources.Invalid_index_file_version_x.FormatWith(version));
                }

                // This single object is handed to the reader and reused for every record it
                // yields.
                IndexMetaEntry metaEntry = new IndexMetaEntry
                {
                    AllBackupSets = allBackupSets,
                    Version = version,
                    Header = header,
                    NeedPathHash = needPathHash,
                    NeedPathData = needPathData,
                    NeedExtraData = needExtraData,
                    StartOffset = offset
                };

                // Versions below 8 use the legacy reader; the two formats share nothing past the
                // version switch.
                IEnumerable<IndexMetaEntry> enumerable = version < INDEX_VERSION_ESE
                    ? GetIndexMetaEntriesUpToV3(stream, errorList, selector, metaEntry, scratchBuffer, version)
                    : GetIndexMetaEntriesV8Plus(stream, layout, indexId, bytesRead, selector, metaEntry,
                        scratchBuffer, includeNodeEnds, includeErasedItems, erasureGuid);

                // Entries are re-yielded inside the try so the scratch buffer is returned only
                // after the caller finishes enumerating or disposes the enumerator.
                foreach (var item in enumerable)
                    yield return item;
            }
            finally
            {
                BufferManager.ReturnBuffer(scratchBuffer);
            }
        }

        /// <summary>
        /// Loads the header through a counting wrapper and adds its byte count to bytesRead; a
        /// 200-byte header read after a 4-byte signature leaves bytesRead at 204. leaveOpen keeps
        /// the caller's stream usable.
        /// </summary>
        private static IndexHeader ReadIndexHeaderFromStream(Stream stream, byte[] scratchBuffer, ref long bytesRead)
        {
            IndexHeader header = new IndexHeader();
            using (var byteCounterStream = new ByteCounterStream(stream, leaveOpen: true))
            {
                header.LoadFromStream(byteCounterStream, scratchBuffer);
                bytesRead += byteCounterStream.BytesRead;
            }
            return header;
        }

        /// <summary>
        /// The node-listing overloads all funnel into the last one. String ids are parsed to a
        /// Guid, and a missing IndexMetaEntry is created from the stream's first four bytes. This
        /// overload discards the entry it creates.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetNodeListingEntriesFromClientStream(
            Stream stream,
            BackupLayout layout,
            string indexId,
            long nodeListingStartOffset,
            bool needPathData = false,
            bool needExtraData = false,
            IndexHeader header = null)
        {
            IndexMetaEntry outMetaEntry = null;

            return GetNodeListingEntriesFromClientStream(
                stream,
                layout,
                indexId,
                nodeListingStartOffset,
                ref outMetaEntry,
                needPathData,
                needExtraData,
                header);
        }

        /// <summary>
        /// Parses the id eagerly, throwing ArgumentException before the stream is touched. The ref
        /// entry is created further down when null and handed back to the caller.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetNodeListingEntriesFromClientStream(
            Stream stream,
            BackupLayout layout,
            string indexId,
            long nodeListingStartOffset,
            ref IndexMetaEntry metaEntry,
            bool needPathData = false,
            bool needExtraData = false,
            IndexHeader header = null)
        {
            Guid indexGuid;
            if (!Guid.TryParse(indexId, out indexGuid)) throw new ArgumentException("Index Id is not a valid GUID: " + indexId, "indexId");

            return GetNodeListingEntriesFromClientStream(
                stream,
                layout,
                indexGuid,
                nodeListingStartOffset,
                ref metaEntry,
                needPathData,
                needExtraData,
                header);
        }

        /// <summary>
        /// Always builds a fresh IndexMetaEntry, which seeks the stream to 0 and reads the version
        /// at call time.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetNodeListingEntriesFromClientStream(
            Stream stream,
            BackupLayout layout,
            Guid indexId,
            long nodeListingStartOffset,
            bool needPathData = false,
            bool needExtraData = false,
            IndexHeader header = null)
        {
            IndexMetaEntry metaEntry = CreateIndexMetaEntry(stream, needPathData, needExtraData);

            return GetNodeListingEntriesFromClientStream(
                stream,
                layout,
                indexId,
                nodeListingStartOffset,
                metaEntry,
                header);
        }

        /// <summary>
        /// Reuses the caller's entry when one is given, skipping the seek and version read;
        /// otherwise it creates one and returns it through the ref.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetNodeListingEntriesFromClientStream(
            Stream stream,
            BackupLayout layout,
            Guid indexId,
            long nodeListingStartOffset,
            ref IndexMetaEntry metaEntry,
            bool needPathData = false,
            bool needExtraData = false,
            IndexHeader header = null)
        {
            if (metaEntry == null)
                metaEntry = CreateIndexMetaEntry(stream, needPathData, needExtraData);

            return GetNodeListingEntriesFromClientStream(
                stream,
                layout,
                indexId,
                nodeListingStartOffset,
                metaEntry,
                header);
        }

        /// <summary>
        /// The entry gets no Header, so the v8+ reader yields no Header record and starts path
        /// building without a root folder. The stream must be seekable, and it is left at offset 4.
        /// </summary>
        private static IndexMetaEntry CreateIndexMetaEntry(
            Stream stream, 
            bool needPathData = false,
            bool needExtraData = false)
        {
            // The first four bytes of a v8+ stream are the version itself, so the low byte of the
            // signature is the version.
            stream.SeekExactly(0);
            byte version = (byte) stream.ReadInt32();

            return new IndexMetaEntry {NeedPathData = needPathData, NeedExtraData = needExtraData, Version = version};
        }

        /// <summary>
        /// Lazy: the seek happens on the first MoveNext. Offsets count from nodeListingStartOffset,
        /// so StartOffset values stay absolute; with a listing at 5000 and a ListingStart record
        /// taking 12 bytes, the next record reports 5012. Leading ListingStart records are skipped,
        /// and enumeration stops at the first ListingEnd, which is not yielded.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetNodeListingEntriesFromClientStream(
            Stream stream,
            BackupLayout layout,
            Guid indexId,
            long nodeListingStartOffset,
            IndexMetaEntry metaEntry,
            IndexHeader header = null)
        {
            stream.SeekExactly(nodeListingStartOffset);

            byte[] scratchBuffer = BufferManager.TakeBuffer(131072);
            try
            {
                var enumerable = GetIndexMetaEntriesV8Plus(stream, layout, indexId, nodeListingStartOffset,
                        null, metaEntry, scratchBuffer)
                            .SkipWhile(entry => entry.EntryType == MetaEntryType.ListingStart)
                            .TakeWhile(entry => entry.EntryType != MetaEntryType.ListingEnd);

                foreach (var item in enumerable)
                    yield return item;
            }
            finally
            {
                BufferManager.ReturnBuffer(scratchBuffer);
            }
        }

        /// <summary>
        /// Yields the Entry records of the listing at nodeListingStartOffset and of the listings
        /// that follow it for its subfolders. directoriesToScan counts folders seen whose listings
        /// have not yet started. The first ListingEnd reached while that count is 0 ends the walk.
        /// Headers, node ends and footers are not yielded.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientStreamByOffSetRecursive(
            Stream stream,
            BackupLayout layout,
            string indexId,
            long nodeListingStartOffset,
            bool needPathData = false,
            bool needExtraData = false)
        {
            Guid indexGuid;

            if (!Guid.TryParse(indexId, out indexGuid))
                throw new ArgumentException("Index Id is not a valid GUID: " + indexId, "indexId");

            byte[] scratchBuffer = BufferManager.TakeBuffer(131072);
            try
            {
                IndexHeader header = null;
                stream.SeekExactly(0);
                byte version = (byte) stream.ReadInt32();

                if (needExtraData)
                {
                    // Reading the header moves the stream to just after it, so the entry loop
                    // starts from there instead of seeking to the listing offset.
                    long bytesRead = 0L;
                    header = ReadIndexHeaderFromStream(stream, scratchBuffer, ref bytesRead);
                }
                else stream.SeekExactly(nodeListingStartOffset);

                var metaEntry = new IndexMetaEntry
                {
                    Header = header,
                    NeedPathData = needPathData,
                    NeedExtraData = needExtraData,
                    Version = version
                };

                // Worked trace for a folder holding subfolders A and B and no deeper levels: its
                // ListingStart (0), A (1), B (2), its ListingEnd (2, keeps going), A's start (1),
                // A's end (1, keeps going), B's start (0), B's end (0, stops).
                int directoriesToScan = 0;

                var indexMetaEntries = GetIndexMetaEntriesV8Plus(
                    stream, layout, indexGuid, nodeListingStartOffset, null, metaEntry, scratchBuffer);

                foreach (var indexMetaEntry in indexMetaEntries)
                {
                    if (indexMetaEntry == null) continue;

                    // When the header was read from offset 0, entries are streamed from the start
                    // and those ending at or before the requested listing offset are passed over.
                    if (needExtraData && stream.Position <= nodeListingStartOffset)
                        continue;

                    if (indexMetaEntry.EntryType == MetaEntryType.ListingStart)
                    {
                        // Each nested listing start consumes one pending directory, so the count
                        // tracks how many nested listings are still open below the requested
                        // folder.
                        if (directoriesToScan > 0) --directoriesToScan;
                        continue;
                    }

                    // Directory entries are both counted and yielded.
                    if (indexMetaEntry.Entry?.EntryType == IndexEntryType.Directory)
                    {
                        ++directoriesToScan;
                    }
                    else if (indexMetaEntry.EntryType == MetaEntryType.ListingEnd)
                    {
                        // A listing end while nested listings remain belongs to a subfolder; only
                        // the end with no pending directories closes the requested listing.
                        if (directoriesToScan != 0)
                            continue;

                        break;
                    }
                    else if (indexMetaEntry.EntryType != MetaEntryType.Entry)
                    {
                        continue;
                    }

                    yield return indexMetaEntry;
                }
            }
            finally
            {
                BufferManager.ReturnBuffer(scratchBuffer);
            }
        }

        /// <summary>
        /// Uses the first mount entry whose IndexId equals the given id.
        /// </summary>
        private static MountTableEntry GetMountTableEntry(BackupLayout layout, Guid indexId)
        {
            MountTableEntry mountEntry = layout.MountTable.FirstOrDefault(e => e.IndexId.Equals(indexId));
            // Thrown when the index id has no mount entry in the layout.
            if (mountEntry == null) throw new ArgumentNullException(nameof(indexId), $"Could not find mount point with id {indexId} in the layout file");

            return mountEntry;
        }

        /// <summary>
        /// Resolves the erasure filter, then delegates to the overload that reads records. Without
        /// a layout, or with a layout older than LAYOUT_VERSION_DATA_ERASURE, nothing is filtered.
        /// With erasure info, includeErasedItems false uses the mount's ErasedFilesFilter. True
        /// with a guid uses the filter the mount entry returns for that guid. True without a guid
        /// skips the lookup and filters nothing.
        /// </summary>
        private static IEnumerable<IndexMetaEntry> GetIndexMetaEntriesV8Plus(
            Stream innerStream,
            BackupLayout layout,
            Guid indexId,
            long bytesReadStartOffset,
            Func<IndexMetaEntry, bool> selector,
            IndexMetaEntry metaEntry,
            byte[] scratchBuffer,
            bool includeNodeEnds = false,
            bool includeErasedItems = false,
            Guid? erasureGuid = null)
        {
            if (layout == null) return GetIndexMetaEntriesV8Plus(innerStream, null, bytesReadStartOffset, selector, metaEntry, scratchBuffer, includeNodeEnds);

            bool layoutContainsErasureInfo = layout.Version >= BackupLayout.LAYOUT_VERSION_DATA_ERASURE;

            MountTableEntry mountTableEntry = null;
            if (layoutContainsErasureInfo)
            {
                // Erasure lookup is needed only when erased items are being hidden, or when a
                // specific erasure's set is requested; otherwise all items pass unfiltered.
                if (!includeErasedItems || erasureGuid != null)
                {
                    // An empty mount table yields no filter rather than failing the lookup.
                    mountTableEntry = layout.MountTable.Any()
                                          ? GetMountTableEntry(layout, indexId)
                                          : null;
                }
            }

            // With includeErasedItems set, the filter comes from the given erasure guid, so
            // erasureGuid must be non-null whenever the mount entry was looked up for that case.
            var erasureFilter = mountTableEntry == null
                                    ? null
                                    : includeErasedItems
                                          ? mountTableEntry.GetErasedFilesFilter(erasureGuid.Value)
                                          : mountTableEntry.ErasedFilesFilter;

            return GetIndexMetaEntriesV8Plus(innerStream, erasureFilter, bytesReadStartOffset, selector, metaEntry, scratchBuffer, includeNodeEnds);
        }

        /// <summary>
        /// Reads type-tagged records until the footer. The first byte gives the type: 0 directory,
        /// 1 listing start, 2 listing end, 3 node end, 4 file, 5 link, 6 footer; anything else
        /// throws. The counting wrapper supplies StartOffset and is disposed without closing
        /// innerStream. Only type-4 records with a thumbprint or embedded data are checked against
        /// erasedFilter.
        /// </summary>
        private static IEnumerable<IndexMetaEntry> GetIndexMetaEntriesV8Plus(
            Stream innerStream,
            RangeFilter erasedFilter,
            long bytesReadStartOffset,
            Func<IndexMetaEntry, bool> selector,
            IndexMetaEntry metaEntry,
            byte[] scratchBuffer,
            bool includeNodeEnds = false
            )
        {
            using (ByteCounterStream stream = new ByteCounterStream(innerStream, true))
            {
                // With path data, parents is the chain of folders whose listings are open, shared
                // with callers through metaEntry.Parents. nodeListings is a stack of folders whose
                // listings have not started, and its top is the folder the next ListingStart
                // belongs to.
                List<Tuple<DirectoryEntry, string>> parents = null;
                Stack<Tuple<DirectoryEntry, string>> nodeListings = new Stack<Tuple<DirectoryEntry, string>>();

                if (metaEntry.NeedPathData)
                {
                    parents = new List<Tuple<DirectoryEntry, string>>();

                    if (metaEntry.Header != null)
                    {
                        // A non-empty root path is pushed as a placeholder folder, so the first
                        // ListingStart pops it and the root name heads the parent chain.
                        string rootPath = metaEntry.Header.RootPath;
                        if (!Formatting.IsNullOrEmpty(rootPath))
                            nodeListings.Push(Tuple.Create(new DirectoryEntry(), rootPath));
                    }

                    metaEntry.Parents = parents;
                }

                if (metaEntry.Header != null)
                {
                    metaEntry.EntryType = MetaEntryType.Header;
                    // The header is offered once, before any record is read.
                    if (selector == null || selector(metaEntry)) yield return metaEntry;
                }

                // Folders met in the current listing, in stream order; they join the stack only
                // when the listing ends.
                List<Tuple<DirectoryEntry, string>> nodesInCurrentListing = new List<Tuple<DirectoryEntry, string>>();
                bool reachedEnd = false;
                while (!reachedEnd)
                {
                    // The meta entry object is reused for every item, so per-item fields are reset
                    // here; callers that keep a yielded value must copy what they need before
                    // advancing.
                    metaEntry.Entry = null;
                    metaEntry.EntryName = null;
                    metaEntry.ExtraMap = null;

                    // StartOffset is absolute within the decompressed stream: the caller's
                    // starting offset plus bytes consumed by this reader. For example, starting at
                    // 1000 after 37 bytes read gives 1037. Node offset files and
                    // ListingStartOffset store this value, so it must be taken before the type
                    // byte is read.
                    metaEntry.StartOffset = bytesReadStartOffset + stream.BytesRead;

                    stream.ReadBuffer(scratchBuffer, 0, 1);
                    byte entryType = scratchBuffer[0];

                    switch (entryType)
                    {
                        case 0:
                        {
                            metaEntry.EntryType = MetaEntryType.Entry;

                            DirectoryEntry directoryEntry = new DirectoryEntry();

                            directoryEntry.LoadFromStreamV8(stream, metaEntry, scratchBuffer);
                            // Folders are tracked only when path data is wanted, since the stack
                            // exists only to name and link listings.
                            if (metaEntry.NeedPathData)
                                nodesInCurrentListing.Add(Tuple.Create(directoryEntry, metaEntry.EntryName));

                            metaEntry.Entry = directoryEntry;
                            break;
                        }
                        case 1:
                        {
                            metaEntry.EntryType = MetaEntryType.ListingStart;
                            metaEntry.ReadOrSkipExtraMap(stream, scratchBuffer);

                            // Without path data, or with no folder waiting, a ListingStart is
                            // yielded with no entry. GetNodeOffset depends on the entry being set,
                            // which is why it asks for path data.
                            if (parents != null && nodeListings.Count > 0)
                            {
                                // A ListingStart belongs to the next unvisited folder on the
                                // stack; popping it ties this listing's offset to that folder and
                                // pushes it onto the path of visited parents so later names can be
                                // built from it.
                                var nodeListing = nodeListings.Pop();

                                var parent = nodeListing.Item1;
                                if (parent != null)
                                {
                                    parent.ListingStartOffset = metaEntry.StartOffset;
                                    metaEntry.Entry = parent;
                                }

                                //Push entry to the list of visited folders
                                parents.Add(nodeListing);
                            }
                            break;
                        }
                        case 2:
                        {
                            // The reversed push puts the listing's first folder on top: folders A,
                            // B and C are pushed as C, B, A, so the next ListingStart pops A, then
                            // B, then C.
                            metaEntry.EntryType = MetaEntryType.ListingEnd;

                            //Restore list of unvisited folders in the revserved order to expose the 'hierarchy'
                            for (int i = nodesInCurrentListing.Count - 1; i >= 0; i--)
                                nodeListings.Push(nodesInCurrentListing[i]);

                            // Emptied so the next listing's folders do not mix with this one's.
                            nodesInCurrentListing.Clear();

                            break;
                        }
                        case 3:
                        {
                            // NodeEnd closes the most recently opened folder, so the last parent
                            // is removed to keep the parent path in step with nesting.
                            if (parents != null && parents.Count > 0)
                            {
                                // The closed folder's name is exposed as EntryName on the NodeEnd
                                // record.
                                int index = parents.Count - 1;
                                metaEntry.EntryName = parents[index].Item2;
                                parents.RemoveAt(index);
                            }

                            // Node ends are consumed but not yielded unless asked for; the parent
                            // bookkeeping above still has to run either way.
                            if (!includeNodeEnds) continue;

                            metaEntry.EntryType = MetaEntryType.NodeEnd;
                            break;
                        }
                        case 4:
                        {
                            // Starts as UnchangedFileEntry and may be replaced by a clone of
                            // another kind once the trailing bytes reveal how the file is stored.
                            metaEntry.EntryType = MetaEntryType.Entry;

                            LogicalFileEntry entry = new UnchangedFileEntry();
                            entry.LoadFromStreamV8(stream, metaEntry, scratchBuffer);

                            // Type-4 entries are followed by 9 bytes: an 8-byte big value (length
                            // or thumbprint tail) and one method/data-type byte whose low four
                            // bits select how the rest is read.
                            stream.ReadBuffer(scratchBuffer, 0, 9);
                            byte methodAndDataType = scratchBuffer[8];
                            // Masking keeps the low four bits, so 0x14 selects 4. A value of 0
                            // gives a hashless entry with nothing more to read, 4 reads a
                            // thumbprint and 5 reads embedded data; other values throw
                            // InvalidDataException. Hashless entries are not checked against the
                            // erasure filter.
                            switch (methodAndDataType & 15)
                            {
                                case 0:
                                {
                                    HashlessFileEntry hashlessFileEntry = entry.CloneTo<HashlessFileEntry>();
                                    metaEntry.Entry = hashlessFileEntry;
                                    break;
                                }
                                case 4:
                                {
                                    // The thumbprint is 41 bytes: 32 hash bytes read here, the
                                    // method byte at index 32, then the 8 bytes from the scratch
                                    // buffer in the last 8 positions (33 to 40).
                                    byte[] thumbPrint = new byte[41];
                                    stream.ReadBuffer(thumbPrint, 0, 32);

                                    // The erased check comes after the 32 hash bytes are read so
                                    // the stream stays aligned on the next entry even when this
                                    // one is skipped.
                                    if (erasedFilter != null && erasedFilter.Contains(entry.ItemId))
                                        continue; //Skip if is in erased list

                                    thumbPrint[32] = methodAndDataType;
                                    Buffer.BlockCopy(scratchBuffer, 0, thumbPrint, thumbPrint.Length - 8, 8);
                                    entry.Thumbprint = new Thumbprint(thumbPrint);

                                    // Only entries that carry a payload become FullFileEntry;
                                    // others keep the UnchangedFileEntry type with the thumbprint
                                    // set.
                                    if (entry.HasPayload)
                                        entry = entry.CloneTo<FullFileEntry>();

                                    metaEntry.Entry = entry;
                                    break;
                                }
                                // The first 8 buffered bytes give the payload length; the payload
                                // is then read in full and stored on an EmbeddedFileEntry.
                                case 5:
                                {
                                    //Small file
                                    long dataLength = ByteOrderConverter.ToInt64(scratchBuffer, 0);
                                    // The payload is read before the erased check for the same
                                    // reason: skipping it would leave the stream mid-entry.
                                    byte[] data = stream.ReadBytes((int) dataLength);

                                    //Support for erasure reporting (Skip if is erased)
                                    if (erasedFilter != null && erasedFilter.Contains(entry.ItemId))
                                        continue;

                                    var embeddedFileEntry = entry.CloneTo<EmbeddedFileEntry>();
                                    embeddedFileEntry.Data = data;

                                    metaEntry.Entry = embeddedFileEntry;
                                    break;
                                }
                                default:
                                    throw new InvalidDataException(
                                        "Only compound hashes are supported, not " + methodAndDataType);
                            }
                            break;
                        }
                        // Link records carry no trailing bytes and are never checked against the
                        // erasure filter.
                        case 5:
                        {
                            metaEntry.EntryType = MetaEntryType.Entry;
                            var linkEntry = new LinkEntry();
                            linkEntry.LoadFromStreamV8(stream, metaEntry, scratchBuffer);
                            metaEntry.Entry = linkEntry;
                            break;
                        }
                        // The footer is still offered to the selector and yielded before the loop
                        // ends.
                        case 6:
                        {
                            metaEntry.EntryType = MetaEntryType.Footer;

                            metaEntry.ReadOrSkipExtraMap(stream, scratchBuffer);

                            reachedEnd = true;
                            break;
                        }
                        // For example, a type byte of 7 throws ArgumentOutOfRangeException.
                        default:
                            throw new ArgumentOutOfRangeException(
                                string.Format(Resources.Invalid_index_entry_type_x, entryType), innerException: null);
                    }

                    // The selector runs after the folder bookkeeping, so dropping a record never
                    // disturbs the parent chain or the listing stack.
                    if (selector == null || selector(metaEntry)) yield return metaEntry;
                }
            }
        }

        /// <summary>
        /// Legacy reader for versions 1 to 4. It yields records until a Terminator and has no
        /// header, listing or footer records, so EntryType is always Entry.
        /// </summary>
        private static IEnumerable<IndexMetaEntry> GetIndexMetaEntriesUpToV3(
            Stream stream,
            List<byte[]> errorList,
            Func<IndexMetaEntry, bool> selector,
            IndexMetaEntry metaEntry,
            byte[] scratchBuffer,
            int version)
        {
            metaEntry.EntryType = MetaEntryType.Entry;

            // A separate buffer holds the type byte because the scratch buffer's first 16 bytes
            // still hold the pre-v3 path hash until it is copied out further down.
            byte[] entryTypeBuffer = new byte[1];
            for (;;)
            {
                // Before v3 each record begins with its 16-byte path hash, read ahead of the type
                // byte.
                if (version < INDEX_VERSION_V3)
                {
                    stream.ReadBuffer(scratchBuffer, 0, 16);
                }

                stream.ReadBuffer(entryTypeBuffer, 0, 1);
                IndexEntry entry;
                switch ((IndexEntryType)entryTypeBuffer[0])
                {
                    case IndexEntryType.FullFile:
                        entry = new FullFileEntry();
                        break;
                    case IndexEntryType.PatchFile:
                        entry = new PatchFileEntry();
                        break;
                    case IndexEntryType.Unchanged:
                        entry = new UnchangedFileEntry();
                        break;
                    // The terminator ends enumeration without yielding anything.
                    case IndexEntryType.Terminator:
                        if (version < INDEX_VERSION_V3)
                        {
                            // The pre-v3 terminator is followed by a trailer of 47 bytes in v1 and
                            // 48 in v2, consumed so the stream ends cleanly.
                            stream.ReadBuffer(
                                scratchBuffer,
                                0,
                                (version == INDEX_VERSION_V1) ? 47 : 48);
                        }
                        yield break;
                    case IndexEntryType.Directory:
                        entry = new DirectoryEntry();
                        break;
                    case IndexEntryType.InlineItem:
                        entry = new InlineItemEntry();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(
                            string.Format(Resources.Invalid_index_entry_type_x, entryTypeBuffer[0]), innerException: null);
                }

                // Versions 3 and 4 load the whole record through LoadFromStreamV3. Versions 1 and
                // 2 attach the hash read earlier and load the rest with LoadFromStreamV2.
                if (version >= INDEX_VERSION_V3)
                {
                    entry.LoadFromStreamV3(stream, metaEntry, scratchBuffer);
                }
                else
                {
                    // Without NeedPathHash the hash bytes are still consumed but not kept.
                    if (metaEntry.NeedPathHash)
                        entry.PathHash = scratchBuffer.Range(0, 16);

                    entry.LoadFromStreamV2(stream, metaEntry, scratchBuffer);
                }

                // Entries whose path hash is in the sorted filter list are skipped; this needs
                // path hashes loaded, which is why the caller forces needPathHash when a list
                // exists.
                if (errorList != null)
                {
                    // The error list must be sorted by the same byte comparison, since
                    // FindInSortedList searches it by comparing the entry's hash with each
                    // element.
                    if (errorList.FindInSortedList(
                            e => CollectionExtensions.CompareTo(entry.PathHash, e)) >= 0)
                        continue;
                }

                metaEntry.Entry = entry;

                // The selector runs after the error filter, so hidden entries never reach it.
                if (selector != null && !selector(metaEntry)) continue;

                yield return metaEntry;
            }
        }

        /// <summary>
        /// Chooses how to read path. A folder is a backup folder whose layout lists one index per
        /// mount, and an index file directly in a Backups or BriefCase folder is read without a
        /// layout. Any other file is one index inside a backup folder whose layout sits beside it.
        /// Missing paths and layout files throw at the call, while the index itself is opened only
        /// when enumeration starts.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientIndex(
            string path, 
            byte[] encryptionKey, 
            bool needPathHash = true, 
            bool needPathData = false, 
            bool needExtraData = false, 
            bool includeFilteredEntries = false, 
            Func<IndexMetaEntry, bool> selector = null, 
            Action<long, long> onProgress = null,
            bool throwOnCorruption = true)
        {
            FileInformation pathEntry = Storage.FileSystem.GetEntry(path);
            if (pathEntry == null) throw new ArgumentException("Backup index is missing: " + path, "path");

            if (pathEntry.IsDirectory)
            {
                BackupInfo backupInfo = new BackupInfo(pathEntry, true);

                string layoutPath = backupInfo.LayoutPath;
                if (!Storage.FileSystem.Exists(layoutPath))
                {
                    throw new System.IO.FileNotFoundException("Layout file not found for backup date " + backupInfo.Date, layoutPath);
                }
                // The layout is opened with the given key; later, the index files are decrypted
                // with the layout's own key table.
                BackupLayout layout = new BackupLayout(layoutPath, new[] {encryptionKey});

                return GetEntriesFromClientIndex(path, layout, pathEntry, needPathHash, needPathData, needExtraData, includeFilteredEntries, selector, onProgress, throwOnCorruption: throwOnCorruption);
            }
            else
            {
                string parentFolder = pathEntry.ParentFolder;

                if (Formatting.IsNullOrEmpty(parentFolder))
                    throw new Exception("ParentFolder could not be evaluated for path: " + path);

                // Equals is ordinal and case-sensitive here, so a folder named "backups" takes the
                // layout route.
                var fileName = parentFolder.GetFileNameAnyPlatform();
                // An index directly under a Backups folder is an older or single-mount index with
                // no layout, and so is the briefcase's index, so they are read without one.
                if (fileName.Equals("Backups") || fileName.Equals("BriefCase"))
                {
                    //The old version and gen3 with just 1 art
                    return GetEntriesFromClientIndex(new[] {path}, null, encryptionKey, needPathHash, needPathData, needExtraData, includeFilteredEntries, selector, onProgress, throwOnCorruption: throwOnCorruption);
                }
                pathEntry = Storage.FileSystem.GetEntry(parentFolder);
                if (pathEntry == null) throw new Exception("Invalid ParentFolder for path: " + path);

                BackupInfo backupInfo = new BackupInfo(pathEntry, true);

                string layoutPath = backupInfo.LayoutPath;
                if (!Storage.FileSystem.Exists(layoutPath))
                {
                    throw new System.IO.FileNotFoundException("Layout file not found for backup date " + backupInfo.Date, layoutPath);
                }

                BackupLayout layout = new BackupLayout(layoutPath, new[] {encryptionKey});

                return GetEntriesFromClientIndex(path, layout, pathEntry, needPathHash, needPathData, needExtraData, includeFilteredEntries, selector, onProgress, throwOnCorruption: throwOnCorruption);
            }
        }

        /// <summary>
        /// Takes an already loaded layout, whose key table supplies the decryption key. On this
        /// route an index file whose folder is named Backups throws NotImplementedException.
        /// </summary>
        public static IEnumerable<IndexMetaEntry> GetEntriesFromClientIndex(
            string path, 
            BackupLayout layout, 
            bool needPathHash = true, 
            bool needPathData = false, 
            bool needExtraData = false, 
            bool includeFilteredEntries = false,
            Func<IndexMetaEntry, bool> selector = null,
            Action<long, long> onProgress = null,
            bool includeErasedItems = false, 
            Guid? erasureGuid = null)
        {
            FileInformation pathEntry = Storage.FileSystem.GetEntry(path);
            if (pathEntry == null) throw new ArgumentException("Backup index is missing: " + path, "path");

            return GetEntriesFromClientIndex(path, layout, pathEntry, needPathHash, needPathData, needExtraData,
                includeFilteredEntries, selector, onProgress, includeErasedItems, erasureGuid);
        }

        private static IEnumerable<IndexMetaEntry> GetEntriesFromClientIndex(
            string path,
            BackupLayout layout,
            FileInformation pathEntry,
            bool needPathHash = true,
            bool needPathData = false,
            bool needExtraData = false,
            bool includeFilteredEntries = false,
            Func<IndexMetaEntry, bool> selector = null,
            Action<long, long> onProgress = null,
            bool includeErasedItems = false,
            Guid? erasureGuid = null,
            bool throwOnCorruption = true)
        {
            string[] paths;

            // A null layout throws here, so this route always requires one.
            byte[] encryptionKey = layout.KeyTable.Key;
            if (pathEntry.IsDirectory)
            {
                // One index path per mount table entry, in mount table order, all resolved before
                // any file is read.
                paths = new string[layout.MountTable.Count];
                for (int i = 0; i < layout.MountTable.Count; ++i)
                {
                    MountTableEntry mountEntry = layout.MountTable[i];

                    // Index files are matched by mount id prefix and one of the three known
                    // suffixes; the first match in listing order is used.
                    var indexFileNameBase = mountEntry.IndexId + ".index";

                    // For a mount id X the base is "X.index". So "X.index", "X.index.Added" and
                    // "X.index.ToAdd" match, while "X.index.nodes" and "X.index.filter" do not.
                    // The folder is listed again for each mount entry.
                    FileInformation indexFile = Storage.FileSystem.GetEntries(
                        pathEntry.FullPath,
                        ReturnDirectories.DoNotSearch,
                        SearchOption.TopDirectoryOnly)
                        .FirstOrDefault(file =>
                                        file.Name.StartsWith(indexFileNameBase) && 
                                        (file.Name.EndsWith(".index") || file.Name.EndsWith(".Added") || file.Name.EndsWith(".ToAdd")));

                    if (indexFile == null)
                    {
                        // Any mount without an index file fails the whole call before any entries
                        // are produced.
                        throw new System.IO.FileNotFoundException(
                            $"Index file {indexFileNameBase} not found for backup date {pathEntry.Name.ToDateTime()}");
                    }

                    paths[i] = indexFile.FullPath;
                }
            }
            else
            {
                var parentFolder = pathEntry.ParentFolder;

                if (Formatting.IsNullOrEmpty(parentFolder))
                    throw new Exception("ParentFolder could not be evaluated for path: " + path);

                var fileName = parentFolder.GetFileNameAnyPlatform();
                if (fileName.Equals("Backups"))
                {
                    throw new NotImplementedException("This method only supports Gen-3 backup indexes");
                }

                paths = new[] {path};
            }

            return GetEntriesFromClientIndex(paths, layout, encryptionKey, needPathHash, needPathData, needExtraData,
                includeFilteredEntries, selector, onProgress, includeErasedItems, erasureGuid, throwOnCorruption);
        }

        /// <summary>
        /// Iterates the given files in order. Each is opened, read and closed before the next, so
        /// the entries of all mounts come out as one sequence.
        /// </summary>
        private static IEnumerable<IndexMetaEntry> GetEntriesFromClientIndex(
            IEnumerable<string> paths,
            BackupLayout layout,
            byte[] encryptionKey,
            bool needPathHash = true,
            bool needPathData = false,
            bool needExtraData = false,
            bool includeFilteredEntries = false,
            Func<IndexMetaEntry, bool> selector = null,
            Action<long, long> onProgress = null,
            bool includeErasedItems = false,
            Guid? erasureGuid = null,
            bool throwOnCorruption = true)
        {
            foreach (var indexFilePath in paths)
            {
                // Without a layout the id stays empty; no erasure filter is built, so it goes
                // unused.
                Guid indexId = Guid.Empty;

                // With a layout, the index guid must come from the file name, since the erasure
                // filter is looked up by it.
                if (layout != null && !indexFilePath.TryGetIndexGuidFromFilePath(out indexId))
                {
                    throw new ArgumentException(
                        "File name is not a valid Gen-3 backup index name: " + indexFilePath);
                }

                using (Stream inputStream = GetStreamForClientFile(indexFilePath, encryptionKey, onProgress))
                {
                    // Filtered entries are hidden by default using the .filter file next to the
                    // index.
                    List<byte[]> errorList = !includeFilteredEntries ? GetErrorListForClientFile(indexFilePath) : null;

                    // When an error list exists, path hashes are loaded whatever needPathHash
                    // says, because the filter compares them. Opening the stream and checking the
                    // signature happen outside the try further down, so a too-short file or a bad
                    // signature throws even when throwOnCorruption is false.
                    var entries = GetEntriesFromClientStream(
                        inputStream,
                        layout,
                        indexId,
                        errorList,
                        needPathHash || errorList != null,
                        needPathData, needExtraData, selector,
                        includeErasedItems: includeErasedItems,
                        erasureGuid: erasureGuid);

                    // Without throwOnCorruption, an index that cannot be read further ends its
                    // entries there instead of failing the caller.
                    using (var enumerator = entries.GetEnumerator())
                    {
                        // MoveNext sits in its own try because C# allows no yield return inside a
                        // try block that has a catch. Entries yielded before a later record fails
                        // stay with the caller.
                        for (;;)
                        {
                            try
                            {
                                if (!enumerator.MoveNext()) break;
                            }
                            catch (Exception) when (!throwOnCorruption)
                            {
                                break;
                            }
                            yield return enumerator.Current;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the pre-v8 layout: signature and version byte, a backup set table for v3 and v4,
        /// one record per entry, then an end marker. The header waits for the first entry so that
        /// version 0 can take that entry's version. onBeforeEntry returning false skips an entry;
        /// onAfterEntry returning false stops writing entries, but the end marker is still written.
        /// </summary>
        public static void SaveToClientStream(
            IEnumerable<IndexMetaEntry> entries, 
            byte version,
            Stream stream, 
            bool writeHeader = true, 
            bool writeTrailerIfNoEntries = true, 
            Func<IndexMetaEntry, Stream, bool> onBeforeEntry = null,
            Func<IndexMetaEntry, Stream, bool> onAfterEntry = null)
        {
            byte[] scratchBuffer = BufferManager.TakeBuffer(131072);
            try
            {
                bool isEmpty = true;

                // The before-entry callback filters lazily, so it runs as entries are written and
                // sees the stream at that point.
                var indexMetaEntries = entries
                    .Where(metaEntry => onBeforeEntry == null || onBeforeEntry(metaEntry, stream));

                // With writeHeader false and some entries, the signature, version and backup set
                // table are omitted, leaving only records and the end marker.
                foreach (var metaEntry in indexMetaEntries)
                {
                    if (isEmpty)
                    {
                        // Version 0 means take the version from the first entry written.
                        if (version == INDEX_VERSION_INIT)
                            version = metaEntry.Version;

                        if (writeHeader)
                        {
                            stream.WriteInt32(LEGACY_CLIENT_STREAM_SIGNATURE);
                            stream.WriteByte(version);

                            // Writing v8+ is refused after the signature and version are already
                            // written.
                            if (version >= INDEX_VERSION_ESE)
                                throw new NotImplementedException("Not yet ready to write v8+ streams");

                            // The backup set table comes from the first entry only, and a null
                            // table is written as a zero count.
                            if (version >= INDEX_VERSION_V3)
                            {
                                if (metaEntry.AllBackupSets != null)
                                {
                                    stream.WriteByte((byte) metaEntry.AllBackupSets.Length);
                                    foreach (var backupSet in metaEntry.AllBackupSets)
                                    {
                                        stream.WriteByte(backupSet.Index);
                                        // Same field order the readers expect: index byte, 16 guid
                                        // bytes, length byte, UTF-8 text.
                                        stream.Write(backupSet.Id.ToByteArray());

                                        var backupSetDescription = backupSet.Description.ToUtf8();
                                        // The description length is written as one byte, so
                                        // descriptions over 255 UTF-8 bytes would not be stored in
                                        // full.
                                        stream.WriteByte((byte)backupSetDescription.Length);
                                        stream.Write(backupSetDescription);
                                    }
                                }
                                else
                                {
                                    stream.WriteByte(0);
                                }
                            }
                        }
                        isEmpty = false;
                    }

                    var entry = metaEntry.Entry;

                    // Mirrors the legacy reader: v3 and v4 write the type byte then the record,
                    // while v1 and v2 put the 16-byte path hash first.
                    if (version >= INDEX_VERSION_V3)
                    {
                        stream.WriteUInt8((byte) entry.EntryType);
                        entry.SaveToStreamV3(metaEntry, stream, scratchBuffer);
                    }
                    else
                    {
                        stream.Write(entry.PathHash);

                        stream.WriteUInt8((byte) entry.EntryType);

                        entry.SaveToStreamV2(metaEntry, stream, scratchBuffer);
                    }

                    if (onAfterEntry != null && !onAfterEntry(metaEntry, stream)) break;
                }

                // With no entries a header is still written so the file stays readable, unless the
                // caller opts out.
                if (isEmpty)
                {
                    // Opting out writes nothing at all, not even the end marker.
                    if (!writeTrailerIfNoEntries) return;

                    if (version == INDEX_VERSION_INIT)
                        version = INDEX_VERSION_V2;

                    // For an empty index the signature and version are written even when
                    // writeHeader is false.
                    stream.WriteInt32(LEGACY_CLIENT_STREAM_SIGNATURE);
                    stream.WriteByte(version);
                }
                
                // For v2 the trailer written below matches the reader, which takes 16 hash bytes,
                // the type byte, then 48 trailer bytes.
                if (version >= INDEX_VERSION_V3)
                {
                    stream.WriteByte(3); //End of Index
                }
                else
                {
                    // The pre-v3 trailer is 65 bytes: a 16-byte zero path hash, the end type 3 at
                    // index 16, then 48 zero bytes matching the v2 terminator tail.
                    byte[] trailer = new byte[65];
                    trailer[16] = 3; //End of Content
                    stream.Write(trailer, 0, trailer.Length);
                }
            }
            finally
            {
                BufferManager.ReturnBuffer(scratchBuffer);
            }
        }

        /// <summary>
        /// For example, 5.9 gives 2 and 6.0 gives 3; no other version is returned. A null
        /// clientVersion throws at the Major read.
        /// </summary>
        public static byte GetVersionForClient(Version clientVersion)
        {
            // Clients from major version 6 get v3 indexes; older ones get v2.
            if (clientVersion.Major >= 6) return 3;
            return INDEX_VERSION_V2;
        }

        /// <summary>
        /// Worked for "X.index.Added": the first candidate is "X.index.filter" and the second is
        /// "X.filter". For "X.index" both candidates are "X.filter", so that file is loaded twice.
        /// Null is returned when neither exists, and readers treat that as no filtering.
        /// </summary>
        [SuppressMessage("ReSharper", "CorrectOrderOfAdditionAndSubtraction")]
        private static HashList GetErrorListForClientFile(string path)
        {
            HashList errorList = null;

            string errorPath = Path.ChangeExtension(path, ".filter");
            if (File.Exists(errorPath))
            {
                errorList = new HashList();
                errorList.LoadFromFile(errorPath);
            }

            // A filter file named after the path with its last two extensions stripped takes
            // precedence over the one beside the full name when both exist.
            errorPath = Path.ChangeExtension(Path.ChangeExtension(path, null), ".filter");
            if (File.Exists(errorPath))
            {
                errorList = new HashList();
                errorList.LoadFromFile(errorPath);
            }

            return errorList;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be opened while other handles are reading or writing
        /// it.
        /// </summary>
        public static Stream GetStreamForClientFile(string path, byte[] encryptionKey, Action<long, long> onProgress = null)
        {
            Stream inputStream = Storage.ReadFile(path, FileShare.ReadWrite);
            return GetStreamForClientFile(inputStream, encryptionKey, onProgress);
        }

        /// <summary>
        /// The stream must be seekable, since its length is read and its position reset. An 8-byte
        /// signature match selects the gen3 layout, which Decompress handles with the key. Any
        /// other start means the whole file is AES-CBC decrypted and then decompressed. Either way
        /// callers receive a decoded stream starting at the index's Int32 signature.
        /// </summary>
        public static Stream GetStreamForClientFile(Stream inputStream, byte[] encryptionKey, Action<long, long> onProgress = null)
        {
            long length = inputStream.Length;
            // A file under 8 bytes cannot hold the signature; the stream is closed here because
            // the caller never gets it back.
            if (length < 8) //Too small to hold the client file signature
            {
                inputStream.Close();
                throw new InvalidDataException("Index file too small: " + length.ToInvariantString());
            }

            // Eight bytes are read to tell the compressed gen3 format by its signature from the
            // older encrypted-then-compressed format.
            long sig = inputStream.ReadInt64();
            if (onProgress != null)
            {
                onProgress(0L, length);
                // Progress reports raw bytes read against the file length, starting with a (0,
                // length) call. The counter wraps the stream beneath the decryption and
                // decompression layers.
                inputStream = new ByteCounterStream(inputStream) {OnProgress = byteStream => onProgress(byteStream.BytesRead, length)};
            }

            if (sig == CLIENT_FILE_SIGNATURE)
            {
                // The position is rewound so the async reader covers the full file, then the
                // signature is skipped again before decompressing.
                inputStream.Position = 0;
                inputStream = inputStream.AsyncRead(estimatedSize: length);
                inputStream.ReadInt64();
                // The read-ahead for decompressed data is sized at ten times the file length as an
                // expected expansion; for a 1 MB file that is 10 MB.
                return inputStream.Decompress(encryptionKey: encryptionKey)
                                  .AsyncRead(estimatedSize: length * 10);
            }

            inputStream.Position = 0;
            return inputStream.DecryptWithAesCBC(encryptionKey)
                              .AsyncRead(estimatedSize: length)
                              .Decompress()
                              .AsyncRead(estimatedSize: length * 10);
        }

        /// <summary>
        /// Accepts only the gen3 layout. The 8-byte signature is checked and copied to the target,
        /// then VerifyAndCopyStream verifies the rest with sourceKey and copies it. A legacy
        /// encrypted file throws InvalidDataException.
        /// </summary>
        public static void CopyIndexStream(Stream sourceStream, byte[] sourceKey, Stream targetStream)
        {
            long sig = sourceStream.ReadInt64();
            if (sig != CLIENT_FILE_SIGNATURE) throw new InvalidDataException("Invalid index file signature: " + sig);
            targetStream.WriteInt64(sig);
            ChunkedDecompressionStreamGen3.VerifyAndCopyStream(sourceKey, sourceStream, targetStream, null);
        }

        /// <summary>
        /// FindInSortedList receives a comparison of the key against each element and gives a
        /// negative index on a miss, which becomes null.
        /// </summary>
        private static T FindByDataHash<T>(List<T> list, byte[] dataHash) where T : LogicalFileEntry
        {
            int index = list.FindInSortedList(e => CollectionExtensions.CompareTo(dataHash, e.Thumbprint.Hash));
            return index < 0 ? null : list[index];
        }

        private static T FindByThumbprint<T>(List<T> list, byte[] thumbprint) where T : LogicalFileEntry
        {
            int index = list.FindInSortedList(e => CollectionExtensions.CompareTo(thumbprint, (byte[])e.Thumbprint));
            return index < 0 ? null : list[index];
        }

        /// <summary>
        /// Same search shape keyed by path hash; the list must be ordered by that key.
        /// </summary>
        private static T FindByPathHash<T>(List<T> list, byte[] pathHash) where T : IndexEntry
        {
            int index = list.FindInSortedList(e => CollectionExtensions.CompareTo(pathHash, e.PathHash));
            return index < 0 ? null : list[index];
        }

        /// <summary>
        /// Creates "&lt;mountPointId&gt;.index.nodes" inside the indexPath folder and writes a
        /// header whose size is NODE_INDEX_HEADER_OFFSET. The caller gets the open stream,
        /// positioned after the header, and must dispose it.
        /// </summary>
        public static Stream CreateNodeIndexFile(string indexPath, Guid mountPointId)
            => Storage.CreateFile(indexPath.CombinePath($"{mountPointId}.index.nodes"))
                  .WriteInt64(CLIENT_FILE_SIGNATURE)
                  .WriteInt32(1) //Version
                  .WriteGuid(mountPointId);

        /// <summary>
        /// Reads one node's listing offset from the nodes file beside the index, building that file
        /// first when it is missing.
        /// </summary>
        public static long GetNodeOffset(string indexPath, Guid mountPointId, int nodeId, byte[] encryptionKey)
        {
            string path = indexPath.CombinePath($"{mountPointId}.index.nodes");

            if (File.Exists(path))
            {
                using (var stream = Storage.ReadFile(path, FileShare.ReadWrite))
                {
                    // The node offset file has a 28-byte header (8-byte signature, 4-byte version,
                    // 16-byte mount guid), then one 8-byte offset per node id; node 5 is at 28 +
                    // 40 = 68.
                    stream.SeekExactly(NODE_INDEX_HEADER_OFFSET + nodeId * sizeof (long));
                    return stream.ReadInt64();
                }
            }

            // Without an offsets file, one is built by scanning the whole index and writing the
            // offset of each folder's listing start; 0 is returned if the node is never found.
            using (var stream = CreateNodeIndexFile(indexPath, mountPointId))
            {

                // The index path is the nodes file name with its last extension removed.
                var entries = GetEntriesFromClientIndex(Path.ChangeExtension(path, null), encryptionKey, true, true);

                // Path data is requested because a ListingStart carries its folder only when path
                // data is tracked. Without it, every dir found during the scan would be null and
                // no slot would be written.
                long offset = 0L;
                foreach (var entry in entries)
                {
                    if (entry.EntryType != MetaEntryType.ListingStart) continue;
                    var dir = entry.Entry as DirectoryEntry;

                    if (dir == null) continue;

                    // Each folder's slot is located by its node index, so slots are filled in scan
                    // order, not id order.
                    stream.SeekExactly(NODE_INDEX_HEADER_OFFSET + dir.NodeIndex * sizeof (long));
                    stream.WriteInt64(entry.StartOffset);

                    if (dir.NodeIndex == nodeId)
                        offset = entry.StartOffset;
                }

                // Returns 0 when no listing for nodeId was found; the nodes file still keeps the
                // offsets of every folder seen.
                return offset;
            }

        }

        /// <summary>
        /// Holds no unmanaged resources; disposing only empties the lists, and the instance can be
        /// loaded again afterwards.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }
    }
}
