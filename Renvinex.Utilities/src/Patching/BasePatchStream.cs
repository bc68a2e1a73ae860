using System;
using System.IO;
using Renvinex.Utilities.Exceptions;
using Renvinex.Utilities.Properties;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// A read-only stream of the result of applying a patch (the inner stream) to old data.
    /// </summary>
    public abstract class BasePatchStream : WrapperStream
    {
        /// <summary>The number of result bytes read.</summary>
        protected long position;

        /// <summary>The length of the result; negative while unknown.</summary>
        protected long length = -1;

        private Stream oldStream;
        private readonly bool leaveOldStreamOpen;

        protected BasePatchStream(Stream oldStream, bool leaveOldStreamOpen, Stream patchStream, bool leavePatchStreamOpen)
            : base(patchStream, leavePatchStreamOpen)
        {
            this.oldStream = oldStream;
            this.leaveOldStreamOpen = leaveOldStreamOpen;
        }

        /// <summary>The patch data.</summary>
        protected Stream PatchStream => VerifyStreamIsOpen();

        /// <summary>The data the patch applies to.</summary>
        protected Stream OldStream => oldStream ?? throw new ObjectDisposedException(GetType().Name);

        /// <summary>Whether the old stream is moved along with the result even where the patch does not read it.</summary>
        public bool KeepOldStreamPositionInSync { get; set; }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => length >= 0 ? length : throw new NotSupportedException("The length of the patched data is not known yet");

        public override long Position
        {
            get => position;
            set => throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            length = value;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// The result of applying a patch to old data, read through the patch stream of the patch's
        /// format. The two formats are told apart by their header: a binary patch starts with the
        /// result length (a 64-bit value, so a first byte of 0 for any real length), a delta-blocking
        /// patch with its format byte (not 0) and its block size. Both streams are closed with the
        /// result.
        /// </summary>
        /// <exception cref="InvalidPatchFileException">The patch stream starts with neither header.</exception>
        public static BasePatchStream GetResultingStream(Stream oldStream, Stream patchStream)
        {
            var peek = new PeekStream(patchStream, HeaderSize);
            var header = new byte[HeaderSize];
            int read = peek.ReadGreedy(header, 0, HeaderSize);
            peek.StopPeeking();
            if (!IsPatchHeader(header, read))
            {
                peek.Close();
                oldStream.Close();
                throw new InvalidPatchFileException(Resources.Invalid_patch_file_signature);
            }
            return header[0] == 0
                ? new BinaryPatchStream(oldStream, false, peek, false)
                : new DeltaBlockingPatchStream(oldStream, false, peek, false);
        }

        /// <summary>
        /// True when the stream starts with the header of a patch of either format (see
        /// <see cref="GetResultingStream"/>). Reads the header and closes the stream.
        /// </summary>
        public static bool VerifyPatchFileSignature(Stream stream)
        {
            using (stream)
            {
                var header = new byte[HeaderSize];
                return IsPatchHeader(header, stream.ReadGreedy(header, 0, HeaderSize));
            }
        }

        private const int HeaderSize = 8;

        /// <summary>A binary patch's result length that is not negative, or a format byte followed by a block size above 0.</summary>
        private static bool IsPatchHeader(byte[] header, int count)
        {
            if (count < 5)
            {
                return false;
            }
            if (header[0] == 0)
            {
                return count == HeaderSize && ByteOrderConverter.ToInt64(header, 0, ByteOrder.BigEndian) >= 0;
            }
            return ByteOrderConverter.ToInt32(header, 1, ByteOrder.BigEndian) > 0;
        }

        public override void Close()
        {
            try
            {
                if (oldStream != null && !leaveOldStreamOpen)
                {
                    oldStream.Close();
                }
                oldStream = null;
            }
            finally
            {
                base.Close();
            }
        }
    }
}
