/*
 * Forwards every Stream member to InnerStream, so a subclass can override only the calls it
 * changes. Each forwarded call goes through VerifyStreamIsOpen, and Close sets InnerStream to
 * null, so any member used after Close throws ObjectDisposedException. Close runs the OnClosing
 * callback, closes the base, closes the inner stream unless LeaveInnerStreamOpen is set, and then
 * runs OnClose. InnermostStream and GetInnerStreams follow chains of nested wrappers.
 * VerifyBufferParameters is public and static, so stream classes that don't derive from this one,
 * such as UncachedFileStream, can use the same argument checks.
 */
#nullable disable
using Renvinex.Utilities.Strings;
using Renvinex.Utilities.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Renvinex.Utilities.Streams
{
    public class WrapperStream : Stream
    {
        public WrapperStream(Stream innerStream, bool leaveInnerStreamOpen)
        {
            InnerStream = innerStream;
            LeaveInnerStreamOpen = leaveInnerStreamOpen;
        }

        public Stream InnerStream { get; protected set; }
        /// <summary>
        /// Follows InnerStream for as long as the result is another WrapperStream. If A wraps B and
        /// B wraps a FileStream F, the result is F. If some wrapper in the chain has been closed,
        /// its InnerStream is null, the loop stops there and the result is null.
        /// </summary>
        public Stream InnermostStream
        {
            get
            {
                Stream result;
                var wrapper = this;
                do
                {
                    result = wrapper.InnerStream;
                    wrapper = result as WrapperStream;
                }
                while (wrapper != null);
                return result;
            }
        }

        public object Context { get; set; }

        public bool LeaveInnerStreamOpen { get; set; }

        /// <summary>
        /// When set, Read returns 0 before it checks its arguments or whether the stream is open.
        /// Read never clears the flag, so every read returns 0 until a caller resets it.
        /// </summary>
        public bool ReturnZeroOnNextRead { get; set; }

        public bool HasOwnBuffer { get; protected set; }

        public override bool CanTimeout => VerifyStreamIsOpen().CanTimeout;

        public override int ReadTimeout
        {
            get
            {
                return VerifyStreamIsOpen().ReadTimeout;
            }

            set
            {
                VerifyStreamIsOpen().ReadTimeout = value;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return VerifyStreamIsOpen().WriteTimeout;
            }

            set
            {
                VerifyStreamIsOpen().WriteTimeout = value;
            }
        }

        public override bool CanRead => VerifyStreamIsOpen().CanRead;

        public override bool CanWrite => VerifyStreamIsOpen().CanWrite;

        public override bool CanSeek => VerifyStreamIsOpen().CanSeek;

        public override long Length => VerifyStreamIsOpen().Length;

        public override long Position
        {
            get
            {
                return VerifyStreamIsOpen().Position;
            }
            set
            {
                VerifyStreamIsOpen().Position = value;
            }
        }

        /// <summary>
        /// The getters are private, so only Close can read these callbacks. Close clears each one
        /// before invoking it, so each fires at most once, even if the callback itself calls Close
        /// again.
        /// </summary>
        public Action<Stream> OnClosing { private get; set; }
        public Action<Stream> OnClose { private get; set; }
        
        public override void Flush()
        {
            VerifyStreamIsOpen().Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (ReturnZeroOnNextRead) return 0;

            VerifyBufferParameters(buffer, offset, count);

            return VerifyStreamIsOpen().Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);

            VerifyStreamIsOpen().Write(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return VerifyStreamIsOpen().Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            VerifyStreamIsOpen().SetLength(value);
        }

        public override void Close()
        {
            var closing = OnClosing;
            if (closing != null)
            {
                OnClosing = null;
                closing(this);
            }

            // The base close runs before the early return below, so a second Close still reaches
            // it, but it skips the inner stream and OnClose.
            base.Close();

            var stream = InnerStream;
            // InnerStream is already null after a first Close, so a repeated Close stops here and
            // does not fire OnClose again.
            if (stream == null) return;

            if (!LeaveInnerStreamOpen) stream.Close();

            var closed = OnClose;
            if (closed != null)
            {
                OnClose = null;
                closed(this);
            }

            // Clearing the reference is what makes later calls fail, through VerifyStreamIsOpen.
            InnerStream = null;
        }

        /// <summary>
        /// Yields each inner stream from the outermost down. It stops after the first stream that
        /// is not a WrapperStream, or before a null InnerStream, so it yields nothing for a wrapper
        /// that is already closed.
        /// </summary>
        public IEnumerable<Stream> GetInnerStreams()
        {
            var wrapper = this;
            do
            {
                var inner = wrapper.InnerStream;
                if (inner == null) break;
                yield return inner;
                wrapper = inner as WrapperStream;
            }
            while (wrapper != null);
        }

        public static void VerifyBufferParameters(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));

            if (offset < 0)
            {
                var message = @"The buffer offset ({0}) must not be negative".FormatWith(offset);
                throw new ArgumentOutOfRangeException(nameof(offset), message);
            }

            if (count < 0)
            {
                var message = @"The count ({0}) must not be negative".FormatWith(count);
                throw new ArgumentOutOfRangeException(nameof(count), message);
            }

            // For example, a buffer of length 10 with offset 4 and count 7 gives 11, which is past
            // the end, so it throws. Offset 4 with count 6 ends exactly at 10 and is accepted.
            if (offset + count > buffer.Length)
            {
                var message = @"The sum of offset ({0}) and count ({1}) is larger than the buffer length ({2})".FormatWith(offset, count, buffer.Length);
                throw new ArgumentException(message, nameof(buffer));
            }
        }

        protected void VerifyStreamIsReadable()
        {
            var stream = VerifyStreamIsOpen();
            if (!stream.CanRead) throw new InvalidOperationException(stream.GetType().Name + " does not support reading");
        }

        protected void VerifyStreamIsWritable()
        {
            var stream = VerifyStreamIsOpen();
            if (!stream.CanWrite) throw new InvalidOperationException(stream.GetType().Name + " does not support writing");
        }

        protected void VerifyStreamIsSeekable()
        {
            var stream = VerifyStreamIsOpen();
            if (!stream.CanSeek) throw new InvalidOperationException(stream.GetType().Name + " does not support seeking");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected Stream VerifyStreamIsOpen()
        {
            var stream = InnerStream;
            if (stream == null) ThrowObjectDisposedException();
            return stream;
        }

        private void ThrowObjectDisposedException()
        {
            throw new ObjectDisposedException(GetType().Name, Resources.Stream_has_been_closed);
        }
    }
}
