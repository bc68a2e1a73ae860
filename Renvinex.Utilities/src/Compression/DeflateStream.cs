using System.IO;
using Renvinex.Utilities.Compression.Zlib;

namespace Renvinex.Utilities.Compression
{
    /// <summary>
    /// Inherits and extends <see cref="ZlibStream"/> for native prefix-less Deflate compression.
    /// </summary>
    public class DeflateStream : ZlibStream
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeflateStream"/> class for compression.
        /// </summary>
        /// <param name="outputStream">Compressed byte output stream.</param>
        /// <param name="leaveInnerStreamOpen">
        /// <c>true</c> to leave stream opened after compression stream disposing; otherwise, <c>false</c>.
        /// </param>
        public DeflateStream(Stream outputStream, bool leaveInnerStreamOpen = false)
            : base(outputStream, CompressionMode.Compress, CompressionLevel.Default, leaveInnerStreamOpen)
        {}

        /// <summary>
        /// Initializes a new instance of the <see cref="DeflateStream"/> class for compression.
        /// </summary>
        /// <param name="outputStream">Compressed byte output stream.</param>
        /// <param name="level">Level of compression that is used.</param>
        /// <param name="leaveInnerStreamOpen">
        /// <c>true</c> to leave stream opened after compression stream disposing; otherwise, <c>false</c>.
        /// </param>
        public DeflateStream(Stream outputStream, CompressionLevel level, bool leaveInnerStreamOpen = false)
            : base(outputStream, CompressionMode.Compress, level, leaveInnerStreamOpen)
        {}
    }
}
