/*
 * Describes one chunk: where its bytes lie in the compressed and uncompressed streams, their
 * sizes, and the 32-bit signature that fixes its format. Format converts through Extensions in
 * both directions, and the offset-end properties let a reader chain each chunk to the next one.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;

namespace Renvinex.Utilities.Compression
{
    [DebuggerDisplay("{" + nameof(Format) + "} @ {" + nameof(CompressedOffset) + "}+{" + nameof(CompressedSize) + "}" +
                                                " -> {" + nameof(UncompressedOffset) + "}+{" + nameof(UncompressedSize) + "}")]
    public sealed class ChunkInfo : IComparer<ChunkInfo>
    {
        public byte InfoSize { get; set; }
        public long UncompressedOffset { get; set; }
        public int UncompressedSize { get; set; }
        public long CompressedOffset { get; set; }
        public int CompressedSize { get; set; }
        public int Signature { get; set; }
        public long ParentOffset { get; set; }

        /// <summary>
        /// The getter throws ArgumentOutOfRangeException for an unknown signature, and the setter
        /// throws for a flag combination that has no signature.
        /// </summary>
        public CompressionFormat Format
        {
            get => Extensions.SignatureToFormat(Signature);
            set => Signature = value.ToSignature();
        }

        public long UncompressedOffsetEnd => UncompressedOffset + UncompressedSize;

        /// <summary>
        /// The end includes the entry header (InfoSize) and the stored body. For example,
        /// CompressedOffset 1000, InfoSize 6 and a raw-encrypted chunk with CompressedSize 100 give
        /// 1000 + 6 + 118 = 1124.
        /// </summary>
        public long CompressedOffsetEnd => CompressedOffset + InfoSize + EncryptedSize;

        /// <summary>
        /// Adds a fixed 18 or 16 bytes to CompressedSize for the listed signatures; every other
        /// signature stores exactly CompressedSize.
        /// </summary>
        public int EncryptedSize
        {
            get
            {
                switch (Signature)
                {
                    case ChunkedBaseStreamGen3.RawEncryptedChunkSignature:
                        return 18 + CompressedSize;
                    case ChunkedBaseStreamGen3.Lz4EncryptedChunkSignature:
                        return 18 + CompressedSize;
                    case ChunkedBaseStreamGen3.ParentDataChunkSignature:
                        return 16 + CompressedSize;
                    case 1095061554:
                        return 16 + CompressedSize;
                    default:
                        return CompressedSize;
                }
            }
        }

        /// <summary>
        /// Compares only the uncompressed offset, compressed offset and compressed size.
        /// Uncompressed size, signature and InfoSize are ignored.
        /// </summary>
        public bool Equals(ChunkInfo other)
        {
            if (this == other)
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            return UncompressedOffset == other.UncompressedOffset && CompressedOffset == other.CompressedOffset
                   && CompressedSize == other.CompressedSize;
        }

        /// <summary>
        /// Orders by uncompressed offset with nulls first, and any instance can serve as the
        /// comparer.
        /// </summary>
        public int Compare(ChunkInfo x, ChunkInfo y)
        {
            if (x == y)
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            return x.UncompressedOffset.CompareTo(y.UncompressedOffset);
        }

        public byte[] InfoBuffer { get; internal set; }
    }
}
