/*
 * Decompresses a chunked stream, reading forward only. The constructor reads the version byte and
 * the header. Read then pulls chunks one at a time through LoadNextChunk, which reads each chunk
 * header and adds the chunk to the index. For each chunk it either decodes the data into a reused
 * buffer through DecodeChunk or marks the chunk as served from ParentStream. Read hands out bytes
 * from the current chunk and loads the next one once it is used up, and End records the length
 * when the closing header is met. Seek and the Position setter only move forward, and ParentStream
 * must be set before reading reaches a parent chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression
{
    /// <summary>
    /// Reads the format that <see cref="ChunkedCompressionStreamGen1"/> writes (after its "ANC1"
    /// signature): the version byte, the header (versions 1 and 2: three bytes, the second telling
    /// whether a parent may be required; version 3: the encryption flag), the chunks and the footer.
    /// A chunk is, before version 3, its uncompressed offset, uncompressed size, compressed size
    /// plus 4 and signature, and from version 3 its sizes and signature, followed by its data.
    /// </summary>
    public class ChunkedDecompressionStreamGen1 : WrapperStream
    {
        private const int MaxVersion = 3;

        private readonly byte version;
        private readonly ChunkIndex index = new ChunkIndex();
        /// <summary>
        /// Grown to the largest uncompressed chunk so far, never shrunk, and reused for every
        /// chunk; only the first UncompressedSize bytes of the current chunk are valid.
        /// </summary>
        private byte[] chunkData = new byte[0];
        private byte[] compressedData = new byte[0];
        private ChunkInfo currentChunk;
        /// <summary>
        /// Bytes of currentChunk already handed out; the chunk is used up when this equals its
        /// UncompressedSize.
        /// </summary>
        private int chunkHead;
        private bool chunkFromParent;
        private bool endOfStream;
        /// <summary>
        /// Offset the next chunk starts at. Version 3 chunks take their offset from it, and End
        /// uses it as the length.
        /// </summary>
        private long nextUncompressedOffset;
        private long position;
        /// <summary>
        /// Null until SetIndex, SetLength or the end of the data gives a length.
        /// </summary>
        private long? length;

        public ChunkedDecompressionStreamGen1(Stream innerStream, bool leaveInnerStreamOpen = false)
            : base(innerStream, leaveInnerStreamOpen)
        {
            version = innerStream.ReadUInt8();
            if (version < 1 || version > MaxVersion)
            {
                throw new InvalidDataException("Unsupported chunked compression stream version: " + version);
            }

            if (version >= 3)
            {
                // Version 3 has a single header byte, and any nonzero value marks an encrypted
                // stream, which this class refuses.
                if (innerStream.ReadUInt8() != 0)
                {
                    throw new NotSupportedException("Encrypted chunked streams of this version are read with a key (ChunkDecompress)");
                }
            }
            else
            {
                // Versions 1 and 2 have three header bytes; only the middle one is used, and the
                // other two are read just to move past them.
                innerStream.ReadUInt8();
                ParentMayBeRequired = innerStream.ReadUInt8() != 0;
                innerStream.ReadUInt8();
            }
        }

        /// <summary>Whether chunks may take their data from <see cref="ParentStream"/>.</summary>
        public bool ParentMayBeRequired { get; private set; }

        /// <summary>The stream that parent chunks take their data from, at their own offset.</summary>
        public Stream ParentStream { get; set; }

        /// <summary>Whether <see cref="ParentStream"/> is moved along with the data also where a chunk holds its own data.</summary>
        public bool KeepOldStreamPositionInSync { get; set; }

        public bool DisableSeeking { get; set; }

        /// <summary>The chunks read so far.</summary>
        public ChunkIndex ChunkIndex => index;

        public override bool CanRead => true;

        public override bool CanWrite => false;

        public override bool CanSeek => false;

        /// <summary>
        /// Throws until a length is known, for example before the end has been reached when no
        /// index was set.
        /// </summary>
        public override long Length => length ?? throw new NotSupportedException("Unknown length");

        public override long Position
        {
            get => position;
            set
            {
                // Setting the current position does nothing; any other value goes through Seek, so
                // moving backwards throws.
                if (value != position)
                {
                    Seek(value, SeekOrigin.Begin);
                }
            }
        }

        public override void SetLength(long value)
        {
            length = value;
        }

        /// <summary>Takes the chunk index saved with the stream (its total gives the length).</summary>
        public void SetIndex(ICollection<ChunkInfo> chunkIndex)
        {
            index.Clear();
            if (chunkIndex == null)
            {
                return;
            }
            // Example: chunks of 65536 and 1000 uncompressed bytes give a length of 66536. A null
            // collection leaves the index empty and the length unchanged.
            long total = 0;
            foreach (ChunkInfo chunk in chunkIndex)
            {
                index.Add(chunk);
                total += chunk.UncompressedSize;
            }
            length = total;
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>Only forward moves are supported, by reading past the data.</summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            // An end-relative target needs a known Length, which throws otherwise.
            long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? position + offset : Length + offset;
            if (target < position)
            {
                throw new NotSupportedException("Chunked streams of this format can only be read forward");
            }
            this.Skip(target - position, false);
            return position;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);
            int total = 0;
            while (count > 0)
            {
                // Loads a chunk before the first read and whenever the current one is used up. The
                // continue rechecks the condition, so a chunk of zero uncompressed size is passed
                // over and the next one is loaded.
                if (currentChunk == null || chunkHead == currentChunk.UncompressedSize)
                {
                    if (!LoadNextChunk())
                    {
                        // No more chunks: return what was gathered, which is 0 at the end.
                        break;
                    }
                    continue;
                }

                int amount = Math.Min(count, currentChunk.UncompressedSize - chunkHead);
                if (chunkFromParent)
                {
                    // Parent data is read at the chunk's own offset plus the bytes already served,
                    // with a seek on every read; for example, offset 4096 with chunkHead 100 reads
                    // from 4196.
                    ParentStream.SeekExactly(currentChunk.UncompressedOffset + chunkHead);
                    ParentStream.ReadBuffer(buffer, offset, amount);
                }
                else
                {
                    Buffer.BlockCopy(chunkData, chunkHead, buffer, offset, amount);
                    if (KeepOldStreamPositionInSync && ParentStream != null)
                    {
                        // The parent moves along with the data even where a chunk does not read it.
                        ParentStream.Skip(amount);
                    }
                }
                chunkHead += amount;
                offset += amount;
                count -= amount;
                total += amount;
            }
            position += total;
            return total;
        }

        private bool LoadNextChunk()
        {
            // Once the end header has been read, nothing more is taken from the inner stream.
            if (endOfStream)
            {
                return false;
            }

            Stream input = VerifyStreamIsOpen();
            // Version 3 chunks carry no offset, so each follows on from the previous chunk's end.
            var info = new ChunkInfo { UncompressedOffset = nextUncompressedOffset };
            int storedSize;
            if (version < 3)
            {
                // Before version 3 every chunk header holds its own offset, and -1 there marks an
                // error chunk.
                long uncompressedOffset = input.ReadInt64();
                if (uncompressedOffset == -1)
                {
                    throw new ErrorChunkException();
                }
                info.UncompressedSize = input.ReadInt32();
                storedSize = input.ReadInt32();
                // A stored size of 0 is the end header.
                if (storedSize == 0)
                {
                    return End();
                }
                // The stored size counts 4 extra bytes, so 104 means 100 bytes of data.
                storedSize -= 4;
                info.UncompressedOffset = uncompressedOffset;
            }
            else
            {
                info.UncompressedSize = input.ReadInt32();
                // A zero uncompressed size ends a version 3 stream, and the compressed size is
                // then not read.
                if (info.UncompressedSize == 0)
                {
                    return End();
                }
                storedSize = input.ReadInt32();
                // Both sizes -1 mark an error chunk.
                if (info.UncompressedSize == -1 && storedSize == -1)
                {
                    throw new ErrorChunkException();
                }
            }

            info.Signature = input.ReadInt32();
            info.CompressedSize = storedSize;
            // Any other negative size is refused, so the buffer sizes used below are never
            // negative.
            if (info.UncompressedSize < 0 || storedSize < 0)
            {
                throw new InvalidDataException($"Invalid chunk sizes ({info.UncompressedSize}, {storedSize})");
            }

            CompressionFormat format = info.Format;
            // A ParentAtOffset chunk also has the Parent flag, so it takes this path too; nothing
            // more is read from the inner stream for a parent chunk.
            chunkFromParent = format.HasFlag(CompressionFormat.Parent);
            if (chunkFromParent)
            {
                if (ParentStream == null)
                {
                    throw new InvalidDataException("No parent stream is available");
                }
            }
            else
            {
                DecodeChunk(input, info, format, storedSize);
            }

            // Every chunk read, whether parent or not, is added to the index in order.
            index.Add(info);
            currentChunk = info;
            chunkHead = 0;
            nextUncompressedOffset = info.UncompressedOffsetEnd;
            return true;
        }

        private void DecodeChunk(Stream input, ChunkInfo info, CompressionFormat format, int storedSize)
        {
            // The encrypted flag is refused before any data is read.
            if (format.HasFlag(CompressionFormat.Encrypted))
            {
                throw new NotSupportedException("Encrypted chunks are read with a key (ChunkDecompress)");
            }
            // Both buffers are only ever enlarged and are reused across chunks.
            if (chunkData.Length < info.UncompressedSize)
            {
                chunkData = new byte[info.UncompressedSize];
            }

            if (format == CompressionFormat.None)
            {
                // An uncompressed chunk must store exactly its size, or it is treated as corrupt.
                if (storedSize != info.UncompressedSize)
                {
                    throw new InvalidDataException($"Chunk data is corrupt: stored size {storedSize} differs from {info.UncompressedSize}");
                }
                input.ReadBuffer(chunkData, 0, storedSize);
                return;
            }

            if (compressedData.Length < storedSize)
            {
                compressedData = new byte[storedSize];
            }
            input.ReadBuffer(compressedData, 0, storedSize);

            // Lz4 is tested before Zlib, so a format with both flags is decoded as LZ4.
            // LZ4.Decompress throws InvalidDataException unless it yields exactly UncompressedSize
            // bytes.
            if (format.HasFlag(CompressionFormat.Lz4))
            {
                LZ4.LZ4.Decompress(compressedData, 0, storedSize, chunkData, 0, info.UncompressedSize);
            }
            else if (format.HasFlag(CompressionFormat.Zlib))
            {
                try
                {
                    using (var inflate = new InflateStream(new MemoryStream(compressedData, 0, storedSize, false)))
                    {
                        // The inflated data must fill exactly UncompressedSize bytes and then end;
                        // a short result or any further byte fails.
                        if (inflate.ReadGreedy(chunkData, 0, info.UncompressedSize) != info.UncompressedSize || inflate.ReadByte() >= 0)
                        {
                            throw new InvalidDataException("Chunk data is corrupt: wrong decompressed size");
                        }
                    }
                }
                catch (Exception ex) when (!(ex is InvalidDataException))
                {
                    // Other failures during inflation are wrapped, so corrupt zlib data surfaces
                    // as InvalidDataException like the other corruption checks.
                    throw new InvalidDataException("Chunk data is corrupt: " + ex.Message, ex);
                }
            }
            else
            {
                // Neither LZ4 nor zlib applies, so the signature is reported in hexadecimal.
                throw new NotSupportedException($"Unsupported chunk compression format: {info.Signature:x8}");
            }
        }

        private bool End()
        {
            endOfStream = true;
            // The length is raised to the end of the data read but never lowered, so a larger
            // length from SetIndex or SetLength is kept.
            if (!length.HasValue || length < nextUncompressedOffset)
            {
                length = nextUncompressedOffset;
            }
            // Returns false so that Read stops asking for chunks.
            return false;
        }
    }
}
