/*
 * Writes lists of index entries into a client index stream with TestData.ClientIndex and reads
 * them back with Index.GetEntriesFromClientStream. It checks entry order, paths, types and
 * thumbprints, patch entries and thumbprints that hold only a size. It also checks that an unknown
 * signature is rejected. A corrupt index stored through encryption and compression is read with
 * and without throwing on corruption. IndexDiff.GetDifference is checked between two written
 * indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Compression;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Xunit;

namespace Garmevan.StoragePlatform.Indexing.Tests
{
    public class ClientIndexTests
    {
        [Fact]
        public void WrittenClientIndex_ReadsBackEntriesInOrderWithPathsAndThumbprints()
        {
            var written = new List<IndexMetaEntry>
            {
                TestData.Directory(@"C:\docs"),
                TestData.File(@"C:\docs\a.txt", TestData.Thumbprint("a")),
                TestData.Link(@"C:\docs\b.txt", TestData.Thumbprint("b")),
            };

            // With no layout and Guid.Empty the stream is read as a plain client index;
            // needPathData fills PathData for each entry.
            var read = Index.GetEntriesFromClientStream(TestData.ClientIndex(written), null, Guid.Empty, needPathData: true)
                .Select(e => (e.PathData, e.Entry.EntryType, (e.Entry as LogicalFileEntry)?.Thumbprint ?? Thumbprint.Empty))
                .ToList();

            Assert.Equal(new[]
            {
                (@"C:\docs", IndexEntryType.Directory, Thumbprint.Empty),
                (@"C:\docs\a.txt", IndexEntryType.FullFile, TestData.Thumbprint("a")),
                (@"C:\docs\b.txt", IndexEntryType.Unchanged, TestData.Thumbprint("b")),
            }, read);
        }

        [Fact]
        public void WrittenClientIndexWithPatchEntry_ReadsBackItsPrePatchThumbprint()
        {
            // A patch entry carries both its resulting thumbprint and the thumbprint of the file
            // before the patch; both are expected back.
            var patch = new PatchFileEntry { PathHash = new byte[16], Thumbprint = TestData.Thumbprint("new"), PrePatchThumbprint = TestData.Thumbprint("old"), LastModified = TestData.Date };
            var written = new List<IndexMetaEntry> { new IndexMetaEntry { PathData = @"C:\a.txt", Entry = patch } };

            var read = (PatchFileEntry)Index.GetEntriesFromClientStream(TestData.ClientIndex(written), null, Guid.Empty, needPathData: true).Single().Entry;

            Assert.Equal(TestData.Thumbprint("old"), read.PrePatchThumbprint);
            Assert.Equal(TestData.Thumbprint("new"), read.Thumbprint);
        }

        [Fact]
        public void WrittenClientIndexWithSizeOnlyThumbprint_ReadsBackItsSize()
        {
            // Built from an empty stream and an empty hash with size 12345; the read-back
            // thumbprint keeps the size while formatting as "None".
            var sizeOnly = Thumbprint.LoadFromStream(System.IO.Stream.Null, ThumbprintHash.Empty, 12345L);
            var written = new List<IndexMetaEntry> { TestData.File(@"C:\unhashed.txt", sizeOnly) };

            var read = (LogicalFileEntry)Index.GetEntriesFromClientStream(TestData.ClientIndex(written), null, Guid.Empty, needPathData: true).Single().Entry;

            Assert.Equal(12345L, read.Thumbprint.Size);
            Assert.Equal("None", read.Thumbprint.ToString());
        }

        [Fact]
        public void ClientIndexWithUnknownSignature_IsRejected()
        {
            var stream = new System.IO.MemoryStream(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });

            // The ToList inside the lambda makes the entries get read within Assert.Throws, even
            // if reading is deferred.
            var error = Assert.Throws<System.IO.InvalidDataException>(() => Index.GetEntriesFromClientStream(stream, null, Guid.Empty).ToList());
            Assert.Equal("Invalid index file signature", error.Message);
        }

        [Fact]
        public void CorruptClientIndexFile_EndsTheEntriesWhenNotThrowingOnCorruption()
        {
            var written = new List<IndexMetaEntry>
            {
                TestData.Directory(@"C:\docs"),
                TestData.File(@"C:\docs\a.txt", TestData.Thumbprint("a")),
            };
            // The end-of-index byte is replaced by an entry type no index has.
            byte[] content = TestData.ClientIndex(written).ToArray();
            content[content.Length - 1] = 0xEE;

            var key = TestData.NewKey();
            var path = System.IO.Path.Combine(TestData.NewFolder(), "Backups", "20240301101146");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The file is wrapped in AES-CBC encryption and compression under the key, the form
            // GetEntriesFromClientIndex is given with the same key.
            using (var output = Renvinex.Utilities.Storage.CreateFile(path).EncryptWithAesCBC(key).Buffer().Compress().Buffer())
                output.Write(content, 0, content.Length);

            // With the default settings the bad entry type makes reading fail.
            Assert.ThrowsAny<Exception>(() => Index.GetEntriesFromClientIndex(path, key).ToList());
            // With throwOnCorruption false, the entries read before the bad byte are returned and
            // the sequence then ends.
            var read = Index.GetEntriesFromClientIndex(path, key, true, true, throwOnCorruption: false).Select(e => e.PathData).ToList();
            Assert.Equal(new[] { @"C:\docs", @"C:\docs\a.txt" }, read);
        }

        [Fact]
        public void IndexDiff_ListsNewAndChangedFiles()
        {
            var previous = TestData.ClientIndex(new[]
            {
                TestData.File(@"C:\same.txt", TestData.Thumbprint("same")),
                TestData.File(@"C:\changed.txt", TestData.Thumbprint("old")),
            });
            var current = TestData.ClientIndex(new[]
            {
                TestData.File(@"C:\same.txt", TestData.Thumbprint("same")),
                TestData.File(@"C:\changed.txt", TestData.Thumbprint("new")),
                TestData.File(@"C:\added.txt", TestData.Thumbprint("added")),
            });

            // Entries are matched by path: same.txt is unchanged and left out, changed.txt pairs
            // new with old, and added.txt has an empty old thumbprint.
            var pairs = IndexDiff.GetDifference(current, null, Guid.Empty, previous, null, Guid.Empty).ToList();

            Assert.Equal(2, pairs.Count);
            Assert.Contains(pairs, p => p.NewFile == TestData.Thumbprint("new") && p.OldFile == TestData.Thumbprint("old"));
            Assert.Contains(pairs, p => p.NewFile == TestData.Thumbprint("added") && p.OldFile.IsEmpty);
        }
    }
}
