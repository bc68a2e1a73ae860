using System;
using System.Collections.Generic;
using System.IO;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.Cryptography.OpenSSL;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression
{
    /// <summary>
    /// The chunked compression format of version 8, shared by its writer and reader.
    /// A stream is "ANC1", the version byte, the key list (<see cref="KeyList"/>, encrypted with the
    /// stream's key), then chunks, then "AEND". A chunk is its info (signature, sizes, and for data
    /// chunks a CRC-16 of the info) followed by the key id and the AES-GCM tag and cipher text; the
    /// GCM IV is the MD-5 of the info and the chunk's uncompressed offset. A chunk index holds the
    /// version byte, -1, and the infos alone.
    /// </summary>
    public abstract class ChunkedBaseStreamGen3 : WrapperStream
    {
        public const int StreamSignature = 0x414E4331;           // ANC1
        public const int Version = 8;
        public const int RawEncryptedChunkSignature = 0x41454E31;  // AEN1
        public const int Lz4EncryptedChunkSignature = 0x41453431;  // AE41
        public const int ParentDataChunkSignature = 0x41455031;    // AEP1
        public const int EmptyChunkSignature = 0x414E554C;         // ANUL
        public const int ErrorChunkSignature = 0x414E4531;         // ANE1
        public const int EndOfChunksSignature = 0x41454E44;        // AEND

        /// <summary>The most data put into one chunk.</summary>
        public const int MaxChunkDataSize = 65536;

        protected const int KeyIdSize = 2;
        protected const int TagSize = EvpAesGcm.TAG_SIZE;

        protected static readonly int DefaultTempBufferSize = 131072;

        /// <summary>A work buffer; returned to the pool on dispose unless the subclass owns it (<see cref="WrapperStream.HasOwnBuffer"/>).</summary>
        protected byte[] TempBuffer;

        /// <summary>The IV of the chunk being encrypted or decrypted.</summary>
        protected readonly byte[] HashForIV = new byte[16];

        private readonly byte[] ivData = new byte[32];

        protected ChunkedBaseStreamGen3(Stream innerStream, bool leaveInnerStreamOpen, bool useHighCompression)
            : base(innerStream ?? throw new ArgumentNullException(nameof(innerStream)), leaveInnerStreamOpen)
        {
            UseHighCompression = useHighCompression;
            TempBuffer = GCUtils.BufferManager.TakeBuffer(DefaultTempBufferSize);
        }

        protected bool UseHighCompression { get; }

        /// <summary>
        /// Writes the info of a chunk at offset and returns its length: 4 bytes for a signature
        /// alone, 8 for a parent chunk (with its size), 10 for a raw and 14 for an LZ4 chunk (with
        /// their sizes and the CRC-16 of the info).
        /// </summary>
        public static int StoreChunkInfo(byte[] buffer, int offset, int signature, int uncompressedSize, int compressedSize)
        {
            ByteOrderConverter.ToBytes(signature, buffer, offset);
            switch (signature)
            {
                case RawEncryptedChunkSignature:
                    ByteOrderConverter.ToBytes(uncompressedSize, buffer, offset + 4);
                    ByteOrderConverter.ToBytes((ushort)(buffer.ToCrc(offset, 8) & 0xffff), buffer, offset + 8);
                    return 10;
                case Lz4EncryptedChunkSignature:
                    ByteOrderConverter.ToBytes(uncompressedSize, buffer, offset + 4);
                    ByteOrderConverter.ToBytes(compressedSize, buffer, offset + 8);
                    ByteOrderConverter.ToBytes((ushort)(buffer.ToCrc(offset, 12) & 0xffff), buffer, offset + 12);
                    return 14;
                case ParentDataChunkSignature:
                    ByteOrderConverter.ToBytes(uncompressedSize, buffer, offset + 4);
                    return 8;
                case EmptyChunkSignature:
                case ErrorChunkSignature:
                case EndOfChunksSignature:
                    return 4;
                default:
                    throw new ArgumentOutOfRangeException(nameof(signature), $"Unsupported chunk signature {signature:x8}");
            }
        }

        /// <summary>
        /// Encrypts a chunk's data: writes the key id, the GCM tag and the cipher text at
        /// outputOffset and returns their length.
        /// </summary>
        protected int EncryptChunkData(long uncompressedOffset, byte[] info, int infoOffset, int infoCount, List<byte[]> keyList, int keyId,
            byte[] data, int dataOffset, int dataCount, byte[] output, int outputOffset)
        {
            ByteOrderConverter.ToBytes((short)keyId, output, outputOffset);
            return KeyIdSize + EncryptChunkDataNoKeyId(uncompressedOffset, info, infoOffset, infoCount, keyList, keyId, data, dataOffset, dataCount, output, outputOffset + KeyIdSize);
        }

        /// <summary>
        /// Encrypts a chunk's data without a key id (parent chunks use key 0): writes the GCM tag
        /// and the cipher text at outputOffset and returns their length.
        /// </summary>
        protected int EncryptChunkDataNoKeyId(long uncompressedOffset, byte[] info, int infoOffset, int infoCount, List<byte[]> keyList, int keyId,
            byte[] data, int dataOffset, int dataCount, byte[] output, int outputOffset)
        {
            Buffer.BlockCopy(info, infoOffset, ivData, 0, infoCount);
            ByteOrderConverter.ToBytes(uncompressedOffset, ivData, infoCount);
            EvpMd5.ComputeHashStatic(ivData, 0, infoCount + 8, HashForIV, 0);

            EvpAesGcm.Encrypt(keyList[keyId], HashForIV, 0, data ?? output, dataOffset, dataCount, output, outputOffset + TagSize, output, outputOffset);
            return TagSize + dataCount;
        }

        /// <summary>
        /// Writes data as chunks of at most <see cref="MaxChunkDataSize"/> bytes, each LZ4-compressed
        /// when that makes it smaller, encrypted with key 0 of the key list.
        /// </summary>
        protected void WriteChunk(byte[] buffer, int offset, int count, long uncompressedOffset, List<byte[]> keyList, Stream output, Stream chunkIndexStream)
        {
            byte[] compressed = null;
            try
            {
                while (count > 0)
                {
                    int size = Math.Min(count, MaxChunkDataSize);
                    GCUtils.BufferManager.TakeBuffer(ref compressed, LZ4.LZ4.CalculateMaxCompressedSize(size));
                    int compressedSize = LZ4.LZ4.Compress(buffer, offset, size, compressed, 0, UseHighCompression);

                    int signature;
                    byte[] data;
                    int dataCount;
                    if (compressedSize > 0 && compressedSize < size)
                    {
                        signature = Lz4EncryptedChunkSignature;
                        data = compressed;
                        dataCount = compressedSize;
                    }
                    else
                    {
                        signature = RawEncryptedChunkSignature;
                        data = null;
                        dataCount = size;
                    }

                    GCUtils.BufferManager.TakeBuffer(ref TempBuffer, 14 + KeyIdSize + TagSize + dataCount);
                    int infoCount = StoreChunkInfo(TempBuffer, 0, signature, size, dataCount);
                    int encryptedCount = EncryptChunkData(uncompressedOffset, TempBuffer, 0, infoCount, keyList, 0,
                        data ?? buffer, data == null ? offset : 0, dataCount, TempBuffer, infoCount);

                    output.Write(TempBuffer, 0, infoCount + encryptedCount);
                    chunkIndexStream?.Write(TempBuffer, 0, infoCount);

                    uncompressedOffset += size;
                    offset += size;
                    count -= size;
                }
            }
            finally
            {
                GCUtils.BufferManager.ReturnBuffer(compressed);
            }
        }

        /// <summary>Writes the stream signature, the version and the key list (encrypted with key), and starts the chunk index.</summary>
        protected void WriteHeader(Stream output, List<byte[]> keyList, byte[] key, Stream chunkIndexStream)
        {
            output.WriteInt32(StreamSignature);
            output.WriteByte(Version);
            KeyList.SaveToStream(keyList, key, output);

            if (chunkIndexStream != null)
            {
                chunkIndexStream.WriteByte(Version);
                chunkIndexStream.WriteInt32(-1);
            }
        }

        /// <summary>Ends the chunks of the stream and of the chunk index.</summary>
        protected void WriteFooter(Stream output, Stream chunkIndexStream)
        {
            output.WriteInt32(EndOfChunksSignature);
            output.Flush();
            chunkIndexStream?.WriteInt32(EndOfChunksSignature);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                if (!HasOwnBuffer)
                {
                    GCUtils.BufferManager.ReturnBuffer(ref TempBuffer);
                }
            }
        }
    }
}
