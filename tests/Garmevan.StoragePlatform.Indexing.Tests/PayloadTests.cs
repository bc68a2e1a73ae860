/*
 * Writes a payload container holding a full entry, a heartbeat and a patch entry, records where
 * the two data entries lie in a separate payload index, and then reads both back. Each offset is
 * taken from writer.Position just before the entry is added. Each length is how far the entry
 * stream moved while WriteChunks compressed into it and called EntryDone. The index is then
 * reopened with the key and looked up by item id. The container is read in order, ending with a
 * null entry after the last one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Garmevan.StoragePlatform.Indexing.Payload;
using Renvinex.Utilities.Compression;
using Xunit;

namespace Garmevan.StoragePlatform.Indexing.Tests
{
    public class PayloadTests
    {
        [Fact]
        public void PayloadWriter_FullPatchAndHeartbeat_GivenBackByIndexAndReader()
        {
            var folder = TestData.NewFolder();
            var key = TestData.NewKey();
            var container = Path.Combine(folder, "1.pc");
            var prePatch = TestData.Thumbprint("before");
            long fullOffset, patchOffset, fullLength, patchLength;

            using (var writer = new PayloadWriter(container, 1, key))
            {
                // The position before AddFullEntry is the offset the index stores for item 0;
                // patchOffset is taken the same way for item 2.
                fullOffset = writer.Position;
                fullLength = WriteChunks(writer.AddFullEntry(0), key, "full data", writer);
                // The heartbeat sits between the two data entries, so the reader must hand it back
                // before the patch; it gets no reference entry in the index.
                writer.AddHeartbeatEntry();
                patchOffset = writer.Position;
                patchLength = WriteChunks(writer.AddPatchEntry(2, prePatch), key, "patch data", writer);
            }

            var indexPath = Path.Combine(folder, Guid.NewGuid() + ".pi");
            // The index is created with only a path, and each reference entry ties an item id to
            // container 1 and a byte range in it.
            using (var index = new PayloadIndex(indexPath))
            {
                index.AddReferenceEntry(0, 1, fullOffset, fullLength);
                index.AddReferenceEntry(2, 1, patchOffset, patchLength);
            }

            using (var index = new PayloadIndex(indexPath, key, read: true))
            {
                var full = index.GetPayloadEntry(0);
                Assert.Equal((PayloadEntryType.Full, 0), (full.Type, full.ItemId));
                // Item 1 was never given a reference entry, so its lookup is null.
                Assert.Null(index.GetPayloadEntry(1));
                var patch = index.GetPayloadEntry(2);
                Assert.Equal((PayloadEntryType.Patch, 2, prePatch), (patch.Type, patch.ItemId, patch.PrePatchThumbprint));
            }

            using (var reader = new PayloadReader(File.OpenRead(container), false, key))
            {
                Assert.Equal((PayloadReader.PAYLOAD_SIGNATURE_A5PC, 1), (reader.Magic, reader.ContainerId));
                var first = (DataPayloadEntry)reader.ReadNextEntry(true);
                Assert.Equal("full data", ReadChunks(first, key));
                Assert.IsType<HeartbeatPayloadEntry>(reader.ReadNextEntry(true));
                var second = (DataPayloadEntry)reader.ReadNextEntry(true);
                Assert.Equal(prePatch, second.PrePatchThumbprint);
                // The patch data is skipped unread, so the next ReadNextEntry is at the end of the
                // container and returns null.
                second.SkipChunks();
                Assert.Null(reader.ReadNextEntry(true));
            }
        }

        /// <summary>
        /// Compresses the UTF-8 text into the entry stream with the key. EntryDone is called only
        /// after the chunk stream is disposed. The result is the bytes the entry stream advanced
        /// from its starting position.
        /// </summary>
        private static long WriteChunks(Stream entryStream, byte[] key, string text, PayloadWriter writer)
        {
            long start = entryStream.Position;
            using (var chunks = new ChunkedCompressionStreamGen3(entryStream, key, null, true))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                chunks.Write(bytes, 0, bytes.Length);
            }
            writer.EntryDone();
            return entryStream.Position - start;
        }

        /// <summary>
        /// Decompresses the entry's stream with the key and reads it to the end as text, giving
        /// back what WriteChunks wrote.
        /// </summary>
        private static string ReadChunks(DataPayloadEntry entry, byte[] key)
        {
            using (var data = entry.Stream.ChunkDecompress(true, key))
            using (var text = new StreamReader(data))
                return text.ReadToEnd();
        }
    }
}
