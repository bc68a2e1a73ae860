using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Renvinex.Utilities.Streams.Advanced;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// A segment of an inner stream. With a length: at most that many bytes of the inner stream,
    /// from its position. With a header format: a series of segments, each led by its length in
    /// that format; <see cref="MoveToNextSegment"/> steps from one to the next (the first opens on
    /// the first read unless the stream starts as closed), and with <see cref="PassthroughSegments"/>
    /// reads run on through the segments, headers included, as the raw series. Written to, it frames each write as one
    /// segment (after <see cref="WritePreamble"/>), and on closing ends the series with an empty
    /// segment. Built from bytes, it reads as one framed segment of them.
    /// </summary>
    public class SegmentStream : WrapperStream
    {
        private readonly SegmentHeaderFormat headerFormat;
        private readonly bool segmented;
        private long length;
        private long position;
        private bool started;
        private bool ended;
        // With PassthroughSegments: the header of the open segment, handed out before its content.
        private byte[] passthroughHeader;
        private int passthroughHeaderPosition;
        private Timer writeTimer;
        private readonly Stopwatch sinceLastWrite = Stopwatch.StartNew();

        public SegmentStream(Stream innerStream, long length, bool leaveOpen = false)
            : base(innerStream, leaveOpen)
        {
            this.length = length;
            started = true;
        }

        public SegmentStream(Stream innerStream, SegmentHeaderFormat headerFormat, bool leaveInnerStreamOpen = false, bool startAsClosed = false)
            : base(innerStream, leaveInnerStreamOpen)
        {
            this.headerFormat = headerFormat;
            segmented = true;
            // A stream that starts as closed reads nothing until MoveToNextSegment opens a segment.
            started = startAsClosed;
        }

        /// <summary>A readable stream of one segment: the bytes led by their length in the header format.</summary>
        public SegmentStream(SegmentHeaderFormat headerFormat, byte[] bytes)
            : this(Frame(headerFormat, bytes), headerFormat)
        {
        }

        /// <summary>Reads give the raw series, each segment's header and content, running on from one segment into the next (see <see cref="EndPassthroughOnEmptySegment"/>).</summary>
        public bool PassthroughSegments { get; set; }

        /// <summary>With <see cref="PassthroughSegments"/>: an empty segment's header ends the stream.</summary>
        public bool EndPassthroughOnEmptySegment { get; set; }

        /// <summary>Written before each segment that this stream writes.</summary>
        public byte[] WritePreamble { get; set; }

        /// <summary>Held while a segment is written; a writer on another thread takes it to write between segments.</summary>
        public object WriteLock { get; } = new object();

        /// <summary>The time since this stream last wrote a segment.</summary>
        public TimeSpan TimeSinceLastWrite => sinceLastWrite.Elapsed;

        /// <summary>Called every <see cref="WriteInterval"/> once set (e.g. to write a keep-alive).</summary>
        public Action<SegmentStream> WriteIntervalElapsed { get; set; }

        /// <summary>How often <see cref="WriteIntervalElapsed"/> is called.</summary>
        public TimeSpan WriteInterval
        {
            get => writeInterval;
            set
            {
                writeInterval = value;
                writeTimer?.Dispose();
                writeTimer = value > TimeSpan.Zero ? new Timer(_ => WriteIntervalElapsed?.Invoke(this), null, value, value) : null;
            }
        }

        private TimeSpan writeInterval;

        public override bool CanSeek => false;

        public override bool CanWrite => segmented && InnerStream != null && InnerStream.CanWrite;

        /// <summary>The length of the current segment.</summary>
        public override long Length
        {
            get
            {
                EnsureStarted();
                return length;
            }
        }

        /// <summary>The position within the current segment.</summary>
        public override long Position
        {
            get => position;
            set => throw new NotSupportedException();
        }

        /// <summary>Cuts the current segment short: reading stops at the new length.</summary>
        public override void SetLength(long value)
        {
            length = value;
        }

        /// <summary>
        /// Skips what is left of the current segment and opens the next one. False at the end of the
        /// inner stream, where no further header starts.
        /// </summary>
        public bool MoveToNextSegment()
        {
            if (!segmented)
            {
                return false;
            }
            if (started && !ended)
            {
                SkipRest();
            }
            started = true;
            return OpenSegment();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Stream inner = VerifyStreamIsOpen();
            EnsureStarted();
            while (true)
            {
                if (ended)
                {
                    return 0;
                }
                if (passthroughHeader != null && passthroughHeaderPosition < passthroughHeader.Length)
                {
                    int copied = Math.Min(count, passthroughHeader.Length - passthroughHeaderPosition);
                    Array.Copy(passthroughHeader, passthroughHeaderPosition, buffer, offset, copied);
                    passthroughHeaderPosition += copied;
                    ended = passthroughHeaderPosition == passthroughHeader.Length && length == 0 && EndPassthroughOnEmptySegment;
                    return copied;
                }
                if (position < length)
                {
                    int read = inner.Read(buffer, offset, (int)Math.Min(count, length - position));
                    if (read == 0 && count > 0)
                    {
                        if (segmented)
                        {
                            throw new EndOfStreamException($"The segment ended after {position:N0} of {length:N0} bytes.");
                        }
                        return 0;
                    }
                    position += read;
                    return read;
                }
                if (!segmented || !PassthroughSegments || count == 0 || !OpenSegment())
                {
                    return 0;
                }
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!segmented)
            {
                throw new NotSupportedException();
            }
            if (count == 0)
            {
                return;
            }
            WriteSegment(buffer, offset, count);
        }

        public override void Close()
        {
            writeTimer?.Dispose();
            writeTimer = null;
            Stream inner = InnerStream;
            if (inner != null && wroteSegments && inner.CanWrite)
            {
                // An empty segment ends the series for the reader.
                WriteSegment(new byte[0], 0, 0);
            }
            base.Close();
        }

        private bool wroteSegments;

        private void WriteSegment(byte[] buffer, int offset, int count)
        {
            Stream inner = VerifyStreamIsOpen();
            lock (WriteLock)
            {
                started = true;
                wroteSegments = true;
                if (WritePreamble != null)
                {
                    inner.Write(WritePreamble, 0, WritePreamble.Length);
                }
                WriteHeader(inner, headerFormat, count);
                inner.Write(buffer, offset, count);
                sinceLastWrite.Restart();
            }
        }

        private void EnsureStarted()
        {
            if (!started)
            {
                started = true;
                OpenSegment();
            }
        }

        private bool OpenSegment()
        {
            Stream inner = VerifyStreamIsOpen();
            position = 0;
            int first = headerFormat == SegmentHeaderFormat.NoHeader ? 0 : inner.ReadByte();
            if (first < 0)
            {
                length = 0;
                ended = true;
                return false;
            }
            byte[] header = ReadHeaderRest(inner, headerFormat, (byte)first);
            length = new MemoryStream(header).ReadSegmentLengthHeader(headerFormat);
            if (PassthroughSegments)
            {
                passthroughHeader = header;
                passthroughHeaderPosition = 0;
            }
            ended = false;
            return true;
        }

        private void SkipRest()
        {
            long rest = length - position;
            if (rest > 0 && VerifyStreamIsOpen().Skip(rest, false) != rest)
            {
                throw new EndOfStreamException();
            }
            position = length;
        }

        private static byte[] ReadHeaderRest(Stream stream, SegmentHeaderFormat format, byte first)
        {
            int size = HeaderSize(format);
            var header = new byte[size];
            header[0] = first;
            if (size > 1)
            {
                stream.ReadBuffer(header, 1, size - 1);
            }
            return header;
        }

        private static int HeaderSize(SegmentHeaderFormat format)
        {
            switch (format)
            {
                case SegmentHeaderFormat.NoHeader: return 0;
                case SegmentHeaderFormat.UInt8: return 1;
                case SegmentHeaderFormat.Int16Intel:
                case SegmentHeaderFormat.Int16Network:
                case SegmentHeaderFormat.UInt16Intel:
                case SegmentHeaderFormat.UInt16Network: return 2;
                case SegmentHeaderFormat.Int32Intel:
                case SegmentHeaderFormat.Int32Network: return 4;
                case SegmentHeaderFormat.Int64Intel:
                case SegmentHeaderFormat.Int64Network: return 8;
                default: throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        private static void WriteHeader(Stream stream, SegmentHeaderFormat format, long count)
        {
            switch (format)
            {
                case SegmentHeaderFormat.NoHeader: break;
                case SegmentHeaderFormat.UInt8: stream.WriteByte(checked((byte)count)); break;
                case SegmentHeaderFormat.Int16Intel: stream.WriteInt16(checked((short)count), ByteOrder.LittleEndian); break;
                case SegmentHeaderFormat.Int16Network: stream.WriteInt16(checked((short)count), ByteOrder.BigEndian); break;
                case SegmentHeaderFormat.UInt16Intel: stream.WriteInt16(unchecked((short)checked((ushort)count)), ByteOrder.LittleEndian); break;
                case SegmentHeaderFormat.UInt16Network: stream.WriteInt16(unchecked((short)checked((ushort)count)), ByteOrder.BigEndian); break;
                case SegmentHeaderFormat.Int32Intel: stream.WriteInt32(checked((int)count), ByteOrder.LittleEndian); break;
                case SegmentHeaderFormat.Int32Network: stream.WriteInt32(checked((int)count), ByteOrder.BigEndian); break;
                case SegmentHeaderFormat.Int64Intel: stream.WriteInt64(count, ByteOrder.LittleEndian); break;
                case SegmentHeaderFormat.Int64Network: stream.WriteInt64(count, ByteOrder.BigEndian); break;
                default: throw new ArgumentOutOfRangeException(nameof(format));
            }
        }

        private static MemoryStream Frame(SegmentHeaderFormat format, byte[] bytes)
        {
            var frame = new MemoryStream();
            WriteHeader(frame, format, bytes.Length);
            frame.Write(bytes, 0, bytes.Length);
            frame.Position = 0;
            return frame;
        }
    }
}
