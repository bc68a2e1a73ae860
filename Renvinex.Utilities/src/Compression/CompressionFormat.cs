using System;

namespace Renvinex.Utilities.Compression
{
    /// <summary>
    /// The format of a compressed stream or chunk; see <see cref="Extensions.SignatureToFormat"/> for
    /// the signature of each combination.
    /// </summary>
    [Flags]
    public enum CompressionFormat
    {
        None = 0,
        Encrypted = 1,
        Zlib = 2,
        Chunked = 4,
        Lzma = 8,
        Lz4 = 16,
        /// <summary>The data comes from the parent stream.</summary>
        Parent = 32,
        High = 64,
        /// <summary>The data comes from the parent stream at a given offset ("ANP2"; encrypted: "AEP2").</summary>
        ParentAtOffset = Parent | High,
        Error = 128,

        /// <summary>Not known from a header; the data's own signature tells its format.</summary>
        Undefined = -1,

        // The same values under the names the other parts use.
        Raw = None, Reference = Parent, ReferenceAtOffset = ParentAtOffset, LZ4 = Lz4, ChunkedLz4 = Chunked | Lz4,
        /// <summary>The chunk format that chunked compression prefers by default.</summary>
        Auto = Lz4,
        /// <summary>Chunks as they are stored, each in its own format.</summary>
        Next = Chunked,
        Generic = Undefined
    }
}
