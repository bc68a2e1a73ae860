/*
 * Writes a footprint cache: a header of magic number, version and index Guid, then, for each
 * entry, an index-id chunk, a block-size chunk, the footprint bytes in uncompressed chunks of at
 * most CHUNK_SIZE, and an end-of-chunks marker, followed by one end-of-cache byte after all
 * entries. Each footprint is streamed from the stream that convertThumbprintFunc returns, and
 * failures are logged and skipped one entry at a time. CalculateOutputSize estimates the byte
 * count of this layout from thumbprint sizes.
 */
using System.IO;
using NLog;
using System.Collections.Generic;
using System;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.GCUtils;
using Renvinex.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public static class FootprintWriter
    {
        public const long CACHE_MAGIC = 0x413543440D0A1A0A;
        private const int VERSION = 8;
        /// <summary>
        /// 65,536 bytes: the largest data payload of a single uncompressed chunk.
        /// </summary>
        public const int CHUNK_SIZE = 1 << 16;

        public static void WriteCache(Guid index, IEnumerable<KeyValuePair<int, Thumbprint>> entries, Func<Thumbprint, Stream> convertThumbprintFunc, Stream targetStream, Logger logger = null)
        {
            logger?.Trace("Writing Index Header");

            // Write signature and version info
            targetStream.WriteInt64(CACHE_MAGIC);
            targetStream.WriteInt32(VERSION);
            targetStream.WriteGuid(index);

            // A single buffer holds a five-byte chunk header followed by up to CHUNK_SIZE data
            // bytes, so each chunk goes out in one Write.
            var chunkBuffer = BufferManager.TakeBuffer((1 + 4) // Chunk header
                                                       + CHUNK_SIZE);

            try
            {

                foreach (var entry in entries)
                {
                    var fileId = entry.Key;
                    var thumbprint = entry.Value;

                    try
                    {
                        var deltaBlockSize = thumbprint.GetDeltaBlockSize();

                        // The MemoryStream writes headers straight into chunkBuffer; the entry
                        // header uses its first ten bytes.
                        using (var ms = new MemoryStream(chunkBuffer))
                        {
                            logger?.Trace("Writing entry {0}: {1}", fileId, thumbprint);
                            ms.WriteByte((byte)ChunkDataType.IndexId);
                            ms.WriteInt32(fileId);
                            ms.WriteByte((byte)ChunkDataType.BlockSize);
                            ms.WriteInt32(deltaBlockSize);
                            targetStream.Write(chunkBuffer, 0, (int)ms.Position);

                            try
                            {
                                // Calculate the footprint
                                using (var footprintReader = convertThumbprintFunc(thumbprint))
                                {
                                    int footprintBytesRead;
                                    do
                                    {
                                        try
                                        {
                                            // Data is read in after the five header bytes reserved
                                            // at the start of the buffer.
                                            footprintBytesRead = footprintReader.ReadGreedy(chunkBuffer, 5, CHUNK_SIZE);
                                            if (footprintBytesRead == 0)
                                            {
                                                break;
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            // A read failure ends this entry's chunks early
                                            // instead of abandoning the whole cache.
                                            logger?.Debug(e, "Failed to calculate footprint. Ending footprint chunks for {0}: {1}", fileId, thumbprint);
                                            break;
                                        }
                                        logger?.Trace("Writing uncompressed footprint chunk");

                                        // Rewinds to fill the header slot in front of the data
                                        // just read.
                                        ms.Position = 0;
                                        ms.WriteByte((byte)ChunkDataType.Uncompressed);
                                        ms.WriteInt32(footprintBytesRead);
                                        // A full chunk means more may follow; a short read ends
                                        // the loop, and a footprint that is an exact multiple of
                                        // CHUNK_SIZE ends on the next zero-byte read.
                                        targetStream.Write(chunkBuffer, 0, (int)ms.Position + footprintBytesRead);
                                    }
                                    while (footprintBytesRead == CHUNK_SIZE);
                                }
                            }
                            finally
                            {
                                // Always write out the End of Chunks Marker to ensure the next file is not misaligned
                                targetStream.WriteByte((byte)ChunkDataType.EndOfChunks);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error before the entry header is written, such as from
                        // GetDeltaBlockSize, leaves no bytes for the entry; errors after it still
                        // leave a terminated entry because of the finally block.
                        logger?.Debug(ex, "Failed to write entry {0}: {1}", fileId, thumbprint);
                    }
                }

            }
            finally
            {
                BufferManager.ReturnBuffer(chunkBuffer);
            }

            // Written after the loop, so it ends the cache even when entries were skipped.
            targetStream.WriteByte((byte)ChunkDataType.EndOfCache);
            logger?.Trace("Finished writing cache");
        }

        /// <summary>
        /// Approximates the total output size of a footprint cache
        /// </summary>
        /// <param name="thumbprints"></param>
        /// <returns></returns>
        public static long CalculateOutputSize(IEnumerable<Thumbprint> thumbprints)
        {
            // 1 byte end of cache marker, 8 byte magic, 4 byte version, 16 byte guid
            var totalSize = 1L + 8L + 4L + 16L;

            // Each entry adds eleven fixed bytes: two tagged four-byte values and the
            // end-of-chunks marker.
            foreach (var thumbprint in thumbprints)
            {
                // 1 byte chunk type, 4 byte indexId, 1 byte chunk type, 4 byte block size, 1 byte end of chunks marker
                totalSize += 1 + 4 + 1 + 4 + 1;

                // The hash count is Size divided by the block size, rounded up; for example, a
                // 10,485,760-byte file with 4,096-byte blocks gives 2,560 hashes and 40,960 bytes,
                // which is no full chunk and one 40,965-byte partial chunk.
                var blockSize = thumbprint.GetDeltaBlockSize();
                
                // we have {fileLength / blockSize} hashes and each is 16 bytes long
                var totalHashesSize = ((thumbprint.Size + blockSize - 1) / blockSize);

                // A zero-length file still counts as one 16-byte hash.
                if (totalHashesSize == 0)
                {
                    totalHashesSize = 1;
                }

                totalHashesSize *= 16;

                // Each full chunk costs five header bytes plus CHUNK_SIZE, and any remainder adds
                // one shorter chunk with its own header.
                var fullChunksCount = totalHashesSize / CHUNK_SIZE;
                var remainingYield = totalHashesSize % CHUNK_SIZE;

                totalSize += fullChunksCount * (5 + CHUNK_SIZE); // header + full size

                if (remainingYield != 0)
                {
                    totalSize += 5 + remainingYield;
                }
            }

            return totalSize;
        }
    }
}
