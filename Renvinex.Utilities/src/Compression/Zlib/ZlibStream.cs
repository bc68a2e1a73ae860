/*
 * Wraps the .NET ZLibStream so callers use this library's own CompressionMode and CompressionLevel
 * enums. The constructor fixes the direction once. Reads, writes and flushes go straight to the
 * inner zlib stream, while length, position and seeking are unsupported in either direction.
 */
using System;
using System.IO;

namespace Renvinex.Utilities.Compression.Zlib
{
    public enum CompressionMode
    {
        Compress,
        Decompress
    }

    /// <summary>
    /// Zlib compression levels (0 = none to 9 = best).
    /// </summary>
    public enum CompressionLevel
    {
        None = 0,
        BestSpeed = 1,
        Default = 6,
        /// <summary>
        /// This is the same value as Default, so both names give the compressor level 6.
        /// </summary>
        DefaultCompression = Default,
        BestCompression = 9
    }

    /// <summary>
    /// A zlib (RFC 1950) stream: a two-byte header, Deflate data and the Adler-32 of the data.
    /// Compressing writes it to the inner stream; decompressing reads it from there.
    /// </summary>
    public class ZlibStream : Stream
    {
        private readonly System.IO.Compression.ZLibStream zlib;

        public ZlibStream(Stream innerStream, CompressionMode mode, CompressionLevel level, bool leaveInnerStreamOpen = false)
        {
            // Only compression uses the level, and decompression ignores it. Disposing this stream
            // also closes innerStream unless leaveInnerStreamOpen is set.
            zlib = mode == CompressionMode.Compress
                ? new System.IO.Compression.ZLibStream(innerStream, ToZLibOptions(level), leaveInnerStreamOpen)
                : new System.IO.Compression.ZLibStream(innerStream, System.IO.Compression.CompressionMode.Decompress, leaveInnerStreamOpen);
        }

        private static System.IO.Compression.ZLibCompressionOptions ToZLibOptions(CompressionLevel level)
        {
            // The enum's number is passed on unchanged, so BestSpeed becomes level 1 and
            // BestCompression becomes level 9.
            return new System.IO.Compression.ZLibCompressionOptions { CompressionLevel = (int)level };
        }

        /// <summary>
        /// These follow the direction chosen at construction: a compressing stream only writes and
        /// a decompressing one only reads.
        /// </summary>
        public override bool CanRead => zlib.CanRead;

        public override bool CanSeek => false;

        public override bool CanWrite => zlib.CanWrite;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Flush() => zlib.Flush();

        public override int Read(byte[] buffer, int offset, int count) => zlib.Read(buffer, offset, count);

        public override void Write(byte[] buffer, int offset, int count) => zlib.Write(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing a compressing stream writes its last Deflate data and the Adler-32
                // trailer, so output is incomplete until then.
                zlib.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
