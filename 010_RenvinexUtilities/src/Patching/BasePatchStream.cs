using System;
using System.IO;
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
