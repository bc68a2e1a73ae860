/*
 * Reads a footprint stream whose header is a hash-type byte and a block size, then yields the
 * 16-byte hashes held in uncompressed chunks until an end-of-chunks marker. The constructor
 * consumes the header, so Hashes continues from wherever the constructor left the stream.
 */
using System.Collections.Generic;
using System.IO;
using System;
using Renvinex.Utilities.Streams;
using Renvinex.Utilities.GCUtils;
using Renvinex.StoragePlatform.Indexing;

namespace Garmevan.StoragePlatform.Indexing.Gen3
{
    public class FootprintReader : IFootprintReader
    {
        private readonly Stream footprintStream;
        private byte[] footprintBuffer;

        /// <summary>
        /// The same array is reused for every yielded hash, so callers must copy a hash before
        /// advancing the enumeration.
        /// </summary>
        private byte[] hash = new byte[16];

        public FootprintReader(Stream footprintStream)
        {
            this.footprintStream = footprintStream;
            // A stream that cannot seek is read from its current position.
            if (footprintStream.CanSeek && footprintStream.Position > 0)
            {
                footprintStream.Position = 0;
            }
            this.HashByte = (ThumbprintHash)footprintStream.ReadByte();
            this.BlockSize = footprintStream.ReadInt32();
            // For example, a block size of 4096 passes, while 1000 throws.
            if (this.BlockSize % 1024 != 0)
            {
                throw new ApplicationException("Block size doesn't seem to be valid, since its size is not divisible by a kilobyte");
            }
        }

        public IEnumerable<byte[]> Hashes()
        {
            try
            {
                var byteBuff = new byte[1];

                while (true)
                {
                    footprintStream.ReadBuffer(byteBuff, 0, 1);
                    var chunkType = (ChunkDataType)byteBuff[0];

                    if (chunkType == ChunkDataType.EndOfChunks)
                    {
                        break;
                    }

                    if (chunkType != ChunkDataType.Uncompressed)
                    {
                        throw new ApplicationException("Invalid chunk type, only Uncompressed chunks are supported");
                    }

                    var chunkSize = footprintStream.ReadInt32();
                    // Zero-length chunks are skipped, and reading moves on to the next chunk type.
                    if (chunkSize != 0)
                    {
                        if (chunkSize < 0 || chunkSize > Extensions.MaxByteArrayLength)
                        {
                            throw new ApplicationException("Invalid chunk length: " + chunkSize);
                        }

                        // The pooled buffer is held in the field across chunks and is returned in
                        // the finally block when enumeration ends or is disposed.
                        BufferManager.TakeBuffer(ref footprintBuffer, chunkSize);

                        footprintStream.ReadBuffer(footprintBuffer, 0, chunkSize);

                        var hashPos = 0;
                        // Each pass copies 16 bytes, so a 64-byte chunk yields four hashes.
                        while (hashPos < chunkSize)
                        {
                            Buffer.BlockCopy(footprintBuffer, hashPos, hash, 0, hash.Length);
                            hashPos += hash.Length;
                            yield return hash;
                        }
                    }
                }
            }
            finally
            {
                if (footprintBuffer != null)
                {
                    BufferManager.ReturnBuffer(footprintBuffer);
                }
            }
        }

        public int BlockSize { get; }

        public ThumbprintHash HashByte { get; }
    }
}
