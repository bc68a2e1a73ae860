/*
 * Checks the gen3 formats. A backup layout with a key table, mount table and erasures is saved to
 * a stream and read back with the data key. A layout with one flipped bit is expected to fail its
 * CRC check. A footprint cache written by FootprintWriter is checked byte by byte and through
 * FootprintReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garmevan.StoragePlatform.Indexing;
using Garmevan.StoragePlatform.Indexing.Gen3;
using Renvinex.StoragePlatform.Indexing;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;
using Xunit;

namespace Garmevan.StoragePlatform.Indexing.Tests
{
    public class Gen3Tests
    {
        [Fact]
        public void BackupLayout_WithMountTable_ReadsBackWhatWasWritten()
        {
            var dataKey = TestData.NewKey();
            var keyTable = new KeyTable(TestData.NewKey());
            keyTable.AddEncryptedKey(dataKey);
            var root = new MountTableEntry(Guid.NewGuid(), MountType.Root, new[] { "C:" }, BackupLayout.LAYOUT_VERSION_ESE);
            // FileErasure(3) erases one item and FileErasure(7, 9) a range: 8 falls inside 7 to 9,
            // while 4 is erased by neither.
            root.AddErasure(Guid.NewGuid(), new List<FileErasure> { new FileErasure(3), new FileErasure(7, 9) });
            var layout = new BackupLayout(BackupLayout.LAYOUT_VERSION_ESE)
            {
                AccountGuid = Guid.NewGuid(),
                BackupSet = Guid.NewGuid(),
                BackupDate = TestData.Date,
                KeyTable = keyTable,
                MountTable = new MountTable(BackupLayout.LAYOUT_VERSION_ESE)
                {
                    root,
                    new MountTableEntry(Guid.NewGuid(), MountType.Meta, new[] { "meta" }, BackupLayout.LAYOUT_VERSION_ESE),
                },
            };

            var stream = new MemoryStream();
            layout.SaveToStream(stream);
            stream.Position = 0;
            // Reading needs the data key that the key table holds.
            var read = new BackupLayout(stream, dataKey);

            // Saving with erasures moves the layout to the data erasure version.
            Assert.Equal(BackupLayout.LAYOUT_VERSION_DATA_ERASURE, read.Version);
            Assert.Equal((layout.AccountGuid, layout.BackupSet, TestData.Date), (read.AccountGuid, read.BackupSet, read.BackupDate));
            Assert.Equal(keyTable.Key, read.KeyTable.Key);
            // Mount points are expected back in the order they were added, with their index ids,
            // types and paths.
            Assert.Equal(new[] { (root.IndexId, MountType.Root, "C:"), (layout.MountTable[1].IndexId, MountType.Meta, "meta") },
                read.MountTable.Select(m => (m.IndexId, m.MountType, m.PathElements.Single())));
            Assert.True(read.MountTable[0].ErasedFilesFilter.Contains(8));
            Assert.False(read.MountTable[0].ErasedFilesFilter.Contains(4));
        }

        [Fact]
        public void BackupLayout_WithAlteredByte_IsRejected()
        {
            var dataKey = TestData.NewKey();
            var keyTable = new KeyTable(TestData.NewKey());
            keyTable.AddEncryptedKey(dataKey);
            var stream = new MemoryStream();
            new BackupLayout(BackupLayout.LAYOUT_VERSION_ESE) { KeyTable = keyTable, MountTable = new MountTable(BackupLayout.LAYOUT_VERSION_ESE) }.SaveToStream(stream);
            var bytes = stream.ToArray();
            // Flips the lowest bit of byte 20; the read must fail with "CRC mismatch" rather than
            // return altered data.
            bytes[20] ^= 1;

            var error = Assert.Throws<InvalidDataException>(() => new BackupLayout(new MemoryStream(bytes), dataKey));
            Assert.Contains("CRC mismatch", error.Message);
        }

        [Fact]
        public void FootprintCache_HashesReadBackPerItem()
        {
            // Three 16-byte hashes filled with 1, 2 and 3, which the callback serves back-to-back
            // as one 48-byte stream.
            var hashes = Enumerable.Range(1, 3).Select(i => Enumerable.Repeat((byte)i, 16).ToArray()).ToList();
            var cache = new MemoryStream();

            // Item 7's footprint is built from the hash stream the callback returns for its
            // thumbprint.
            FootprintWriter.WriteCache(Guid.NewGuid(), new[] { new KeyValuePair<int, Thumbprint>(7, TestData.Thumbprint("file")) },
                thumbprint => new MemoryStream(hashes.SelectMany(h => h).ToArray()), cache);

            // An item of the cache starts after the 28-byte header with its item id (5 bytes); the
            // rest is the item's footprint: block size, chunks, end of chunks.
            var bytes = cache.ToArray();
            Assert.Equal((byte)ChunkDataType.IndexId, bytes[28]);
            Assert.Equal(7, new MemoryStream(bytes, 29, 4).ReadInt32());
            var reader = new FootprintReader(new MemoryStream(bytes, 33, bytes.Length - 33));
            // The footprint is expected to carry a 4096 block size and the three hashes in their
            // original order.
            Assert.Equal(4096, reader.BlockSize);
            Assert.Equal(hashes, reader.Hashes().Select(h => h.ToArray()).ToList());
            // The cache ends with an EndOfCache chunk type after the last item.
            Assert.Equal((byte)ChunkDataType.EndOfCache, bytes[bytes.Length - 1]);
        }
    }
}
