/*
 * Converts a gen2 client index into a gen3 backup and checks the result the way a restore would
 * read it. ConvertedBackup.Create writes an encrypted gen2 index and has IndexTree export it into
 * a mount-point index in a backup folder. It then saves the layout and reads it back with the data
 * key. The same object serves the layout, key and index streams through the provider interfaces.
 * The tests read the converted index directly and load it without a layout. They also browse it
 * through DirectoryListingLoader and DirectorySelection, hide items through a mount-point erasure
 * and diff two converted backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen2.Conversion;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Garmevan.StoragePlatform.Indexing.Gen3.Hierarchy;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Xunit;

namespace Garmevan.StoragePlatform.Indexing.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// The gen2 input uses backslashes, but converted paths come back with the platform
        /// separator, so expected paths are built with it.
        /// </summary>
        private static readonly char Sep = Path.DirectorySeparatorChar;

        [Fact]
        public void IndexTreeExport_ConvertsGen2IndexToGen3MountPoint()
        {
            var backup = ConvertedBackup.Create();

            // The single "C:" root in the gen2 input becomes exactly one Root mount point.
            var mountPoint = Assert.Single(backup.Layout.MountTable);
            Assert.Equal((MountType.Root, "C:"), (mountPoint.MountType, mountPoint.PathElements.Single()));

            // The index file is named by the mount point's IndexId; only entries of type Entry are
            // kept, leaving out the other meta entries.
            var entries = Index.GetEntriesFromClientStream(backup.OpenIndex(mountPoint.IndexId.ToString()), backup.Layout, mountPoint.IndexId, needPathData: true)
                .Where(e => e.EntryType == MetaEntryType.Entry)
                .Select(e => (e.PathData, (e.Entry as LogicalFileEntry)?.Thumbprint ?? Thumbprint.Empty))
                .ToList();

            // The order differs from the written one: b.txt now comes before dir, and that first
            // position is what the erasure test relies on.
            Assert.Equal(new[]
            {
                ("C:", Thumbprint.Empty),
                ($"C:{Sep}b.txt", TestData.Thumbprint("b")),
                ($"C:{Sep}dir", Thumbprint.Empty),
                ($"C:{Sep}dir{Sep}a.txt", TestData.Thumbprint("a")),
            }, entries);
        }

        [Fact]
        public void ConvertedIndex_LoadsWithoutALayout()
        {
            var backup = ConvertedBackup.Create();
            var mountPoint = Assert.Single(backup.Layout.MountTable);

            // Loaded without a layout; LogicalFileCount is expected to be 2, counting a.txt and
            // b.txt but not the directories.
            var index = new Index();
            index.LoadFromClientStream(backup.OpenIndex(mountPoint.IndexId.ToString()));

            Assert.Equal(2, index.LogicalFileCount);
        }

        [Fact]
        public void DirectoryListingLoader_BrowsesWrittenIndexForRestoreSelection()
        {
            var backup = ConvertedBackup.Create();
            // The backup serves as both the layout provider and the index stream provider.
            var loader = new DirectoryListingLoader(backup, backup, CancellationToken.None, NLog.LogManager.GetCurrentClassLogger(), false, false, false);
            var root = new DirectoryListing("backup", TestData.Date, CancellationToken.None)
            {
                Context = backup,
                OnLoadNodes = loader.LoadMountPoints
            };

            // Loading the root runs LoadMountPoints, so the "C:" mount is found below it.
            root.EnsureLoadedBlocking(true, false);
            var drive = root.FindSubDirectoryListing("C:", true);
            Assert.True(drive.IsMount);

            var selection = new DirectorySelection("C:", null, drive, CancellationToken.None);

            // The selection at the drive holds only b.txt among its files; a.txt sits in the "dir"
            // subselection.
            Assert.Equal(TestData.Thumbprint("b"), Assert.Single(selection.Files).Value.Thumbprint);
            var dir = (DirectorySelection)selection.Directories["dir"];
            Assert.Equal($"C:{Sep}dir", dir.Path);
            Assert.Equal(("a.txt", TestData.Thumbprint("a")), dir.Files.Select(f => (f.Key, f.Value.Thumbprint)).Single());
        }

        [Fact]
        public void ErasedItems_AreHiddenFromIndexReads()
        {
            var backup = ConvertedBackup.Create();
            var mountPoint = backup.Layout.MountTable.Single();
            var erasureId = Guid.NewGuid();
            // The erasure is only added to the in-memory layout, so the layout is saved and read
            // back before the index reads use it.
            mountPoint.AddErasure(erasureId, new List<FileErasure> { new FileErasure(0) }); // b.txt, the first item written
            using (var stream = Storage.CreateFile(backup.Layout.Path))
                backup.Layout.SaveToStream(stream);
            var layout = new BackupLayout(backup.Layout.Path, backup.DataKey);

            // The erasure id is passed only when erased items are to be included; without it,
            // b.txt is hidden.
            string[] FileNames(bool includeErasedItems) => Index.GetEntriesFromClientStream(backup.OpenIndex(mountPoint.IndexId.ToString()), layout, mountPoint.IndexId,
                    needPathData: true, includeErasedItems: includeErasedItems, erasureGuid: includeErasedItems ? erasureId : (Guid?)null)
                .Where(e => e.Entry is LogicalFileEntry).Select(e => e.EntryName).ToArray();

            Assert.Equal(new[] { "a.txt" }, FileNames(false));
            // Both names return in export order when erased items are included.
            Assert.Equal(new[] { "b.txt", "a.txt" }, FileNames(true));
        }

        [Fact]
        public void IndexDiff_OfConvertedBackups_ListsNewAndChangedFiles()
        {
            // One data key is shared because GetDifference takes a single key for both backups.
            var dataKey = TestData.NewKey();
            var previous = ConvertedBackup.Create(dataKey,
                TestData.Directory(@"C:"),
                TestData.Directory(@"C:\dir"),
                TestData.File(@"C:\dir\a.txt", TestData.Thumbprint("a")),
                TestData.File(@"C:\b.txt", TestData.Thumbprint("b")));
            var current = ConvertedBackup.Create(dataKey,
                TestData.Directory(@"C:"),
                TestData.Directory(@"C:\dir"),
                TestData.File(@"C:\dir\a.txt", TestData.Thumbprint("a")),
                TestData.File(@"C:\dir\c.txt", TestData.Thumbprint("c")),
                TestData.File(@"C:\b.txt", TestData.Thumbprint("b2")));

            // Trace: a.txt is unchanged, b.txt changes from b to b2 and dir\c.txt is new, which
            // gives two pairs.
            var pairs = IndexDiff.GetDifference(new BackupInfo(current.Folder), new BackupInfo(previous.Folder), dataKey).ToList();

            Assert.Equal(2, pairs.Count);
            Assert.Contains(pairs, p => p.NewFile == TestData.Thumbprint("b2") && p.OldFile == TestData.Thumbprint("b"));
            Assert.Contains(pairs, p => p.NewFile == TestData.Thumbprint("c") && p.OldFile.IsEmpty);
        }

        /// <summary>
        /// A gen2 backup index converted to a gen3 backup, served the way a storage server serves
        /// a backup to the restore browser.
        /// </summary>
        private sealed class ConvertedBackup : IBackupLayoutProvider, IIndexStreamProvider, IBackupSummaryInfo
        {
            /// <summary>
            /// The gen3 backup folder, named with the same timestamp as the gen2 index file beside
            /// it.
            /// </summary>
            private string folder;

            public BackupLayout Layout { get; private set; }

            public string Folder => folder;

            public byte[] DataKey { get; private set; }

            public static ConvertedBackup Create() => Create(TestData.NewKey(),
                TestData.Directory(@"C:"),
                TestData.Directory(@"C:\dir"),
                TestData.File(@"C:\dir\a.txt", TestData.Thumbprint("a")),
                TestData.File(@"C:\b.txt", TestData.Thumbprint("b")));

            /// <summary>
            /// The gen2 entries are written first, because the export reads them from gen2Path with
            /// the data key.
            /// </summary>
            public static ConvertedBackup Create(byte[] dataKey, params IndexMetaEntry[] gen2Entries)
            {
                var backups = Path.Combine(TestData.NewFolder(), "Backups");
                Directory.CreateDirectory(backups);
                var gen2Path = Path.Combine(backups, "20240301101146.index");
                using (var stream = Storage.CreateFile(gen2Path).EncryptWithAesCBC(dataKey).Buffer().Compress().Buffer())
                {
                    Index.SaveToClientStream(gen2Entries, Index.INDEX_VERSION_V3, stream);
                }

                var backup = new ConvertedBackup { folder = Path.Combine(backups, "20240301101146"), DataKey = dataKey };
                Directory.CreateDirectory(backup.folder);
                // The key table is built on a fresh key and holds the data key in encrypted form.
                var keyTable = new KeyTable(TestData.NewKey());
                keyTable.AddEncryptedKey(dataKey);
                backup.Layout = new BackupLayout(BackupLayout.LAYOUT_VERSION_ESE)
                {
                    Path = Path.Combine(backup.folder, "20240301101146.layout"),
                    AccountGuid = Guid.NewGuid(),
                    BackupDate = TestData.Date,
                    KeyTable = keyTable,
                };
                // The mount table starts empty; the export adds a mount point to it.
                backup.Layout.MountTable = new MountTable(backup.Layout.Version);

                // The helper supplies the map keys, data formats, backup set infos and extra map
                // that the gen3 index header carries.
                var helper = new IndexTreeHelper(NLog.LogManager.GetCurrentClassLogger());
                var mapKeys = helper.GetIndexMapKeys();
                var header = new IndexHeader
                {
                    AccountGuid = backup.Layout.AccountGuid,
                    BackupDate = backup.Layout.BackupDate,
                    Comparator = "filename",
                    OS = "Windows",
                    DataFormats = helper.GetDataFormats(),
                    MapKeys = mapKeys,
                    BackupSetInfos = helper.GetBackupSetInfos(backup.Layout),
                    ExtraMap = helper.GetIndexHeaderExtraMap(mapKeys),
                };
                // The export reads the gen2 file with dataKey and turns each entry's legacy extra
                // data into an index map with mapKeys. Each mount point is saved into the backup
                // folder with the header, an empty thumbprint mapping and a 65536-byte buffer.
                IndexTree.CreateRoot().Export(gen2Path, dataKey,
                    (metaEntry, cachedEntries) => IndexMetaEntry.ConvertLegacyExtraDataToIndexMap(metaEntry.ExtraData, metaEntry.Entry?.LastModifiedSafe, mapKeys, cachedEntries),
                    mountPoint => mountPoint.SaveToFile(backup.folder, backup.Layout, header, new ConvertedThumbprintMapper(new Dictionary<Thumbprint, Thumbprint>()), new byte[65536]),
                    null);

                // The layout is saved after the export, then read back the way a restore reads it.
                using (var stream = Storage.CreateFile(backup.Layout.Path))
                    backup.Layout.SaveToStream(stream);
                // Layout is replaced by the copy read from disk, so later calls see what a restore
                // would load.
                backup.Layout = new BackupLayout(backup.Layout.Path, dataKey);
                return backup;
            }

            public Stream OpenIndex(string mountPoint)
            {
                // The decrypted index is copied into memory and rewound to 0, so callers get a
                // seekable stream that starts at the beginning.
                var copy = new MemoryStream();
                using (var index = Index.GetStreamForClientFile(Path.Combine(folder, mountPoint + ".index"), Layout.KeyTable.Key))
                    index.CopyTo(copy);
                copy.Position = 0;
                return copy;
            }

            /// <summary>
            /// One stream per mount point, created on first request and reused afterwards.
            /// </summary>
            private readonly Dictionary<string, Stream> streams = new Dictionary<string, Stream>();

            /// <summary>
            /// The backup date is ignored; this object stands for a single backup.
            /// </summary>
            public BackupLayout GetBackupLayout(DateTime backupDate) => Layout;

            public byte[] GetKeyFromBackupLayout(DateTime backupDate) => Layout.KeyTable.Key;

            public IBackupLayoutProvider BackupLayoutProvider => this;

            public Stream GetBackupIndexStream(IBackupSummaryInfo backupInfo, string mountPoint)
            {
                if (!streams.TryGetValue(mountPoint, out var stream))
                    streams[mountPoint] = stream = OpenIndex(mountPoint);
                stream.Position = 0;
                return stream;
            }

            public IEnumerable<IndexMetaEntry> GetEntriesFromClientStreamByOffSetRecursive(Stream stream, BackupLayout layout, string mountPoint, long nodeListingStartOffset, bool needPathData, bool needExtraData)
                => Index.GetEntriesFromClientStreamByOffSetRecursive(stream, layout, mountPoint, nodeListingStartOffset, needPathData, needExtraData);

            public IEnumerable<IndexMetaEntry> GetEntriesFromClientStream(Stream stream, BackupLayout layout, string mountPoint, bool needPathData, bool needExtraData)
                => Index.GetEntriesFromClientStream(stream, layout, mountPoint, null, true, needPathData, needExtraData);

            /// <summary>
            /// Only Date carries a value; the detail, size and file counts are fixed.
            /// </summary>
            public DateTime Date => TestData.Date;
            public string Detail => null;
            public long TotalSize => 0;
            public long TotalFiles => 0;
        }
    }
}
