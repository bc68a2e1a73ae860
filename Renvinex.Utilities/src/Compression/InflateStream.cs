using System;
using System.IO;
using System.IO.Compression;

namespace Renvinex.Utilities.Compression
{
    /// <summary>
    /// Inherits and extends the framework's DeflateStream for Zlib decompression.
    /// </summary>
    public class InflateStream : System.IO.Compression.DeflateStream
    {
        /// <summary>
        /// Initializes a new instance of the InflateStream class with base stream, skipping the Zlib header bytes.
        /// </summary>
        /// <param name="baseInputStream">Source stream ready for Inflate.</param>
        /// <param name="leaveInnerStreamOpen">True to leave the source stream open after disposing.</param>
        public InflateStream(Stream baseInputStream, bool leaveInnerStreamOpen = false)
            : base(baseInputStream, CompressionMode.Decompress, leaveInnerStreamOpen)
        {
            SkipZlibHeaderBytes(baseInputStream);
        }

        /// <summary>
        /// Reads the first two bytes of the compressed Zlib stream and checks that the first one denotes Deflate compression.
        /// </summary>
        /// <param name="stream">The source stream.</param>
        /// <exception cref="ArgumentException">
        /// This exception was thrown if the stream cannot be decompressed.
        /// </exception>
        public static void SkipZlibHeaderBytes(Stream stream)
        {
            if ((stream.ReadByte() & 0x0F) != 8)
            {
                throw new ArgumentException(Renvinex.Utilities.Properties.Resources.Only_RFC_1950_streams_using_Deflate_compression_can_be_decompressed);
            }

            // The FLG byte is read and ignored, so its check is not verified.
            stream.ReadByte();
        }
    }
}
