/*
 * Holds an ordered list of chunk descriptors and reads or writes it in two binary layouts, each
 * starting with a version byte and a 32-bit chunk count. The first layout uses fixed 12-byte
 * entries of uncompressed size, compressed size and signature. The second hands each
 * variable-length entry to the Gen3 stream helpers. The loaders clear the list and rebuild running
 * offsets by chaining each entry to the end of the one before it. The savers return the number of
 * bytes they wrote.
 */
using System.Collections.Generic;
using System;
using System.IO;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression
{
    public class ChunkIndex : List<ChunkInfo>
    {
        /// <summary>
        /// Accepts versions 1 and 2 only. Entries are read until the stated count is reached, an
        /// entry with uncompressed size zero appears, or the stream yields nothing. With a negative
        /// count, only the last two of these stops apply. Compressed offsets are not set by this
        /// loader.
        /// </summary>
        public void LoadFromStreamGen1(Stream stream)
        {
            byte chunkIndexVersion = stream.ReadUInt8();
            if (chunkIndexVersion <= 0 || MAX_CHUNK_INDEX_VERSION_GEN1 < chunkIndexVersion)
            {
                throw new InvalidDataException("Unsupported chunk index version: " + chunkIndexVersion);
            }

            Clear();

            int chunkCount = stream.ReadInt32();
            if (chunkCount >= 0)
            {
                // Capacity is only a pre-allocation hint. It is capped by how many 12-byte entries
                // remain in a seekable stream, so a large stated count does not by itself drive
                // the allocation.
                Capacity = InitialCapacity(stream, chunkCount, STREAM_ENTRY_SIZE);
            }

            // Uncompressed offsets are running sums of the sizes. For example, sizes 100 and 50
            // give offsets 0 and 100.
            long uncompressedOffset = 0;
            byte[] buffer = new byte[STREAM_ENTRY_SIZE];
            while (stream.ReadGreedy(buffer, 0, STREAM_ENTRY_SIZE) > 0)
            {
                int uncompressedSize = ByteOrderConverter.ToInt32(buffer, 0);
                if (uncompressedSize == 0) break;
                int compressedSize = ByteOrderConverter.ToInt32(buffer, 4);
                if (chunkIndexVersion == 1)
                {
                    compressedSize -= 4; // Correction, as chunk index version 1, was reduced by 4. It wrongly included the 4 signature bytes. 
                }

                int signature = ByteOrderConverter.ToInt32(buffer, 8);
                var ci = new ChunkInfo
                {
                    UncompressedOffset = uncompressedOffset,
                    UncompressedSize = uncompressedSize,
                    CompressedSize = compressedSize,
                    Signature = signature
                };
                Add(ci);
                if (Count == chunkCount) break; // Don't read any junk at the end.
                uncompressedOffset += uncompressedSize;
            }
        }

        private const int MAX_CHUNK_INDEX_VERSION_GEN1 = 2;
        private const int STREAM_ENTRY_SIZE = 12;

        /// <summary>
        /// Returns 0 for non-seekable streams, which leaves normal list growth. For example, with
        /// 40 bytes left, an entry size of 12 and a count of 10, the result is min(10, 40/12 = 3) =
        /// 3.
        /// </summary>
        private static int InitialCapacity(Stream stream, int chunkCount, int minEntrySize)
        {
            if (!stream.CanSeek)
            {
                return 0;
            }
            long available = Math.Max(0L, stream.Length - stream.Position) / minEntrySize;
            return (int)Math.Min(chunkCount, available);
        }

        public long SaveToStreamGen1(Stream stream)
        {
            // Always writes version 2, so reloading this output never applies the version-1
            // compressed-size correction.
            stream.WriteByte(MAX_CHUNK_INDEX_VERSION_GEN1);
            stream.WriteInt32(this.Count);
            // 5 is the version byte plus the 4-byte count. With 3 chunks the result is 5 + 3 * 12
            // = 41.
            long offset = 5;
            byte[] writeBuf = new byte[STREAM_ENTRY_SIZE];
            foreach (ChunkInfo ci in this)
            {
                ByteOrderConverter.ToBytes(ci.UncompressedSize, writeBuf, 0);
                ByteOrderConverter.ToBytes(ci.CompressedSize, writeBuf, 4);
                ByteOrderConverter.ToBytes(ci.Signature, writeBuf, 8);
                stream.Write(writeBuf);
            }
            offset += this.Count * STREAM_ENTRY_SIZE;
            return offset;
        }

        /// <summary>
        /// Accepts exactly version 8, since the lower and upper bounds are the same constant.
        /// </summary>
        public void LoadFromStreamGen3(Stream stream)
        {
            byte chunkIndexVersion = stream.ReadUInt8();
            if (chunkIndexVersion < MAX_CHUNK_INDEX_VERSION_GEN3 || MAX_CHUNK_INDEX_VERSION_GEN3 < chunkIndexVersion)
            {
                throw new InvalidDataException("Unsupported chunk index version: " + chunkIndexVersion);
            }

            Clear();

            int chunkCount = stream.ReadInt32();
            if (chunkCount >= 0)
            {
                // Entries have variable size here, so one byte per entry is the bound used to cap
                // the capacity.
                Capacity = InitialCapacity(stream, chunkCount, 1);
            }

            byte[] sharedReadBuf = new byte[MAX_CHUNK_INFO_SIZE_GEN3];

            var ci = new ChunkInfo();
            while (ChunkedDecompressionStreamGen3.LoadChunkInfo(stream, sharedReadBuf, ci))
            {
                Add(ci);
                // A fresh ChunkInfo is needed each round because the list stores references;
                // reusing ci would make every entry the same object. The next entry starts at the
                // predecessor's ends, so offsets are derived rather than read.
                ChunkInfo predecessor = ci;
                ci = new ChunkInfo
                {
                    UncompressedOffset = predecessor.UncompressedOffsetEnd,
                    CompressedOffset = predecessor.CompressedOffsetEnd
                };
            }
        }

        private const int MAX_CHUNK_INDEX_VERSION_GEN3 = 8;
        private const int MAX_CHUNK_INFO_SIZE_GEN3 = 14;

        public long SaveToStreamGen3(Stream stream)
        {
            // Use stream version GEN3 method for actually writing the data.
            const long sizeOfStreamVersionByte_Plus_StreamIndexCount = 1 + 4;
            long offset = sizeOfStreamVersionByte_Plus_StreamIndexCount;
            stream.WriteByte(MAX_CHUNK_INDEX_VERSION_GEN3);
            stream.WriteInt32(this.Count);

            byte[] writeBuf = new byte[MAX_CHUNK_INFO_SIZE_GEN3];

            foreach (ChunkInfo ci in this)
            {
                // StoreChunkInfo encodes the entry into the shared buffer and returns its length.
                // Only that many bytes are written, so the result is 5 plus the sum of these
                // lengths.
                int infoSize = ChunkedBaseStreamGen3.StoreChunkInfo(writeBuf, 0, ci.Signature, ci.UncompressedSize, ci.CompressedSize);
                stream.Write(writeBuf, 0, infoSize);
                offset += infoSize;
            }

            return offset;
        }
    }
}
