#nullable disable
using NLog;
using Renvinex.Utilities.Cryptography;
using Renvinex.Utilities.FileSystem.Windows;
using Renvinex.Utilities.Strings;
using System;
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// A file stream that reads and writes only in whole, block-aligned chunks. It keeps separate
    /// logical and physical end positions so that padding and pre-allocation can be trimmed on
    /// close.
    /// </summary>
    public sealed class UncachedFileStream : SafeFileStream
    {
        private const long FILE_FLAG_NO_BUFFERING = 0x20000000;

        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle nativeHandle;
        private readonly int blockSize;

        private byte[] readBuffer;
        private readonly int readBufferLength;
        private int readBufferStartIndex;

        private byte[] writeBuffer;
        private readonly int writeBufferLength;
        private int writeBufferStartIndex;

        private long basePosition;
        private long physicalEof;
        private long logicalEof;

        private int readLen;
        private int readPos;

        private int writePos;

        private bool dontFlushOnClose;

        public int BlockSize => blockSize;

        public long PreAllocationChunkSize { get; set; }

        public bool LeaveSectorPadding { get; set; }

        // Assume that the file handle has already been opened without FILE_FLAG_NO_BUFFERING
        // (.NET Core doesn't support those flags).
        public UncachedFileStream(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string path, FileAccess access, int readBufferSize = 64 << 10, int writeBufferSize = 64 << 10)
            : base(handle, access, 1)
        {
            nativeHandle = handle;
            blockSize = Storage.FileSystem.GetDeviceIoBlockSize(nativeHandle, path);
            readBufferLength = (int)RoundUpToBlockSize(readBufferSize);
            writeBufferLength = (int)RoundUpToBlockSize(writeBufferSize);
            physicalEof = NativeMethods.GetFileSize(nativeHandle);
            logicalEof = physicalEof;
        }

        // We have to jump through some hoops to open the file via the filename, because we need
        // the handle of the stream and .NET doesn't have API to map the filename to the handle.
        public UncachedFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options, int readBufferSize = 64 << 10, int writeBufferSize = 64 << 10)
            : base(path, mode, access, share, 1, GetOptions(options))
        {
            nativeHandle = this.GetHandleSafely();
            blockSize = Storage.FileSystem.GetDeviceIoBlockSize(nativeHandle, path);
            readBufferLength = (int)RoundUpToBlockSize(readBufferSize);
            writeBufferLength = (int)RoundUpToBlockSize(writeBufferSize);
            physicalEof = NativeMethods.GetFileSize(nativeHandle);
            logicalEof = physicalEof;
        }

        public override int Read(byte[] array, int offset, int count)
        {
            WrapperStream.VerifyBufferParameters(array, offset, count);
            if (!CanRead) throw new InvalidOperationException(GetType().Name + " does not support reading");

            var bufferedCount = readLen - readPos;
            if (bufferedCount == 0)
            {
                if (writePos > 0) FlushWrite(false);

                if (count >= readBufferLength)
                {
                    // My guess is that larger aligned reads would yield better performance
                    // than smaller unaligned reads, so we shortcut straight to the inner stream.
                    try
                    {
                        // Only whole blocks are requested here, so any tail shorter than a block
                        // is left for the next call and will go through the internal buffer.
                        var read = base.Read(array, offset, (int)RoundDownToBlockSize(count));
                        basePosition += read;
                        return read;
                    }
                    catch (Exception)
                    {
                        // Might fail on unbuffered streams if the buffer isn't pinned and the
                        // underlying buffer has an unaligned address, so fall back to reading
                        // a smaller amount through the internal buffer.
                        return Read(array, offset, readBufferLength - blockSize);
                    }
                }

                InitReadBuffer();
                readPos = 0;
                try
                {
                    readLen = base.Read(readBuffer, readBufferStartIndex, readBufferLength);
                }
                catch (Exception)
                {
                    // For unbuffered streams the buffer must have an address evenly divisible
                    // by the block size, so we'll find the aligned address in the buffer and
                    // read into that. Shouldn't happen if the main buffer
                    // address is aligned, but need to handle it just in case.
                    var bufferHandle = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
                    try
                    {
                        var bufferAddress = bufferHandle.AddrOfPinnedObject().ToInt64();
                        // Moves the start index to the next block-aligned address inside the
                        // buffer. The extra blockSize bytes allocated in InitReadBuffer leave room
                        // for this shift.
                        readBufferStartIndex = (int)(blockSize - (bufferAddress % blockSize));
                        readLen = base.Read(readBuffer, readBufferStartIndex, readBufferLength);
                    }
                    finally
                    {
                        bufferHandle.Free();
                    }
                }

                if (readLen == 0) return 0;

                basePosition += readLen;
                bufferedCount = readLen;
            }

            if (bufferedCount > count) bufferedCount = count;

            Buffer.BlockCopy(readBuffer, readBufferStartIndex + readPos, array, offset, bufferedCount);
            readPos += bufferedCount;

            return bufferedCount;
        }

        private void InitReadBuffer()
        {
            if (readBuffer == null)
            {
                // Buffers are shared only when both lengths are equal, so that one aligned region
                // serves both reads and writes.
                if (readBufferLength == writeBufferLength && writeBuffer != null)
                {
                    // Need to use the same buffer for reading and writing, because a buffer
                    // smaller than a single block will cause the streaming to block and the
                    // flush operation to fail. 
                    readBuffer = writeBuffer;
                }
                else
                {
                    // Pessimistically add enough extra space for the buffer to fit evenly
                    // into blocks if the backing store is unbuffered.
                    readBuffer = new byte[readBufferLength + blockSize];
                }
            }
        }

        public override int ReadByte()
        {
            if (readPos == readLen)
            {
                var buffer = new byte[1];
                var read = Read(buffer, 0, 1);
                return read == 0 ? -1 : buffer[0];
            }

            if (writePos > 0) FlushWrite(false);

            var value = readBuffer[readBufferStartIndex + readPos];
            readPos++;
            return value;
        }

        public override void Write(byte[] array, int offset, int count)
        {
            WrapperStream.VerifyBufferParameters(array, offset, count);
            if (!CanWrite) throw new InvalidOperationException(GetType().Name + " does not support writing");

            InitWriteBuffer();
            while (count > 0)
            {
                var remainingBuffer = writeBufferLength - writePos;
                if (remainingBuffer > count)
                {
                    remainingBuffer = count;
                }

                Buffer.BlockCopy(array, offset, writeBuffer, writeBufferStartIndex + writePos, remainingBuffer);

                count -= remainingBuffer;
                offset += remainingBuffer;
                writePos += remainingBuffer;

                // A full buffer is a whole number of blocks because the buffer length was rounded
                // up, so this flush never leaves a remainder.
                if (writePos == writeBufferLength) FlushWrite(false);

                // When the read and write buffers are shared, the read window is made to mirror
                // the written bytes so that Position stays consistent. Otherwise stale read data
                // is discarded.
                if (readBuffer == writeBuffer)
                {
                    readPos = writePos;
                    readLen = writePos;
                }
                else
                {
                    readPos = readLen = 0;
                }
            }
        }

        public override void WriteByte(byte value)
        {
            InitWriteBuffer();
            if (writePos == writeBufferLength) FlushWrite(false);
            writeBuffer[writeBufferStartIndex + writePos] = value;
            writePos++;
        }

        private void InitWriteBuffer()
        {
            if (writeBuffer == null)
            {
                if (readBufferLength == writeBufferLength && readBuffer != null)
                {
                    // Need to use the same buffer for reading and writing, because a buffer
                    // smaller than a single block will cause the streaming to block and the
                    // flush operation to fail. 
                    writeBuffer = readBuffer;
                }
                else
                {
                    // Pessimistically add enough extra space for the buffer to fit evenly
                    // into blocks if the backing store is unbuffered.
                    writeBuffer = new byte[writeBufferLength + blockSize];
                }
            }
        }

        public override long Length
        {
            get
            {
                long end = logicalEof;
                if (writePos > 0)
                {
                    // Pending writes may extend past the data on disk, so the length reports the
                    // larger of the two values.
                    var virtualEnd = Position;
                    if (virtualEnd > end) return virtualEnd;
                }
                return end;
            }
        }

        public override long Position
        {
            get
            {
                // The logical position equals the disk position, minus the buffered read data not
                // yet consumed, plus writes that are still pending. Any change to the buffer
                // fields must keep this sum correct.
                return basePosition - readLen + readPos + writePos;
            }
            set
            {
                if (value != Position) Seek(value, SeekOrigin.Begin);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long absoluteOffset;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    {
                        absoluteOffset = offset;
                        break;
                    }
                case SeekOrigin.Current:
                    {
                        absoluteOffset = Position + offset;
                        break;
                    }
                case SeekOrigin.End:
                    {
                        absoluteOffset = (Length + offset);
                        break;
                    }
                default:
                    {
                        throw new ArgumentOutOfRangeException("origin");
                    }
            }

            if (absoluteOffset == Position) return absoluteOffset;

            if (writePos > 0) FlushWrite(true);

            // Inline the seek if possible to avoid unnecessarily reading the block when the stream
            // expects us to read the next block.
            if (readPos < readLen && (basePosition - readLen) < absoluteOffset && absoluteOffset < basePosition)
            {
                // The target lies inside the data already buffered, so only readPos moves and no
                // disk access happens.
                readPos = (int)(readLen - (basePosition - absoluteOffset));
                return absoluteOffset;
            }

            // Round down to ensure that we are within the physical bounds of the file.
            var basedOffset = RoundDownToBlockSize(absoluteOffset);
            long realOffset;
            try
            {
                if (CanSeek)
                {
                    realOffset = base.Seek(basedOffset, SeekOrigin.Begin);
                }
                else
                {
                    realOffset = NativeMethods.SetFilePointer(nativeHandle, basedOffset, SeekOrigin.Begin, out _);
                    if (realOffset == -1) throw new Win32Exception();
                }
            }
            catch (Exception ex)
            {
                var message = "{0} while attempting to seek to file position {1}: {2}".FormatWith(ex.GetType().Name, basedOffset, ex.Message);
                throw new IOException(message, ex);
            }

            basePosition = realOffset;
            readPos = readLen = 0;

            // Reads and discards the bytes between the block boundary and the requested offset,
            // e.g. seeking to 5000 with 4096-byte blocks seeks to 4096 and reads 904 bytes. The
            // loop stops early at end of file, and the return value then reflects the position
            // actually reached.
            var align = absoluteOffset - realOffset;
            if (align > 0)
            {
                var alignBuffer = new byte[blockSize];
                do
                {
                    var aligned = this.ReadGreedy(alignBuffer, 0, (int)Math.Min(blockSize, align));
                    if (aligned == 0) break;
                    realOffset += aligned;
                    align -= aligned;
                }
                while (align > 0);
            }

            return realOffset;
        }

        public override void SetLength(long value)
        {
            FlushWrite(true);
            base.Flush();
            // Only a cut moves the logical end; a longer length is pre-allocation, trimmed on close.
            if (value < logicalEof) logicalEof = value;
            SetLengthNative(value);
        }

        public override void Flush()
        {
            FlushWrite(false);
            base.Flush();
        }

        public override void Close()
        {
            if (!dontFlushOnClose)
            {
                try
                {
                    var handle = nativeHandle;
                    if (!handle.IsInvalid && !handle.IsClosed)
                    {
                        FlushWrite(true);

                        // Trims the zero padding and any pre-allocated space back to the logical
                        // length. A failure here is only logged, and the file keeps its padding.
                        if (!LeaveSectorPadding && logicalEof < physicalEof)
                        {
                            logger.Trace("Trimming pre-allocation from {0} to {1}", physicalEof, logicalEof);
                            var fileInfo = new NativeMethods.FILE_END_OF_FILE_INFO { EndOfFile = logicalEof };
                            if (NativeMethods.SetFileInformationByHandle(handle, fileInfo))
                            {
                                physicalEof = logicalEof;
                            }
                            else if (logger.IsTraceEnabled)
                            {
                                logger.Trace("Failed to trim pre-allocation: {0}", new Win32Exception().Message);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Stops Dispose from repeating a flush that has already failed.
                    dontFlushOnClose = true;
                    base.Close();
                    throw;
                }
            }

            base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (!dontFlushOnClose)
            {
                try
                {
                    FlushWrite(true);
                }
                catch (Exception)
                {
                    dontFlushOnClose = true;
                    if (disposing)
                    {
                        base.Dispose(true);
                        throw;
                    }
                }
            }

            base.Dispose(disposing);

            // This second trim reopens the file by name after the base handle has closed, for the
            // case where Close did not trim. Any IOException is ignored.
            if (disposing && !dontFlushOnClose && !LeaveSectorPadding && logicalEof < physicalEof)
            {
                try
                {
                    // Because we can't access the handle directly we have to resort to GC-based
                    // lifetime management for this handle. Windows should only take a couple of
                    // milliseconds to release the handle though, and when disposing we hold the
                    // object lock so nothing will interfere with our re-opening.
                    logger.Trace("Trimming pre-allocation from {0} to {1} using legacy API", physicalEof, logicalEof);
                    using (var control = new SafeFileStream(Name, FileMode.Open, FileAccess.Write, FileShare.Read, 1, FileOptions.SequentialScan | FileOptions.WriteThrough))
                    {
                        control.SetLength(logicalEof);
                    }
                    physicalEof = logicalEof;
                }
                catch (IOException)
                {
                    // Might be locked - can't do anything about it though.
                }
            }
        }

        public void UpdateHeader(byte[] headerData, int offset, int count)
        {
            if (!CanWrite) throw new NotSupportedException("Stream does not support writing");

            // Special case where nothing has been written to disk yet: don't move to the
            // start of the file if that isn't necessary for headers.
            if (basePosition == 0)
            {
                InitWriteBuffer();
                // The header fits inside the bytes already buffered, so it overwrites them in
                // place without changing writePos.
                if (count <= writePos)
                {
                    Buffer.BlockCopy(headerData, offset, writeBuffer, writeBufferStartIndex, count);
                    return;
                }

                // Avoid writing the previous buffer to disk because we then wouldn't be able
                // to set its size below.
                writePos = 0;
                Write(headerData, offset, count);
                return;
            }

            if (base.Seek(0L, SeekOrigin.Begin) != 0L)
            {
                throw new InvalidOperationException("Unable to seek to header offset 0");
            }

            var headerLength = (int)RoundUpToBlockSize(count);
            byte[] dataBuffer;
            // The write must cover whole blocks, so the existing file contents fill the rest of
            // the block and the header is then overlaid onto them.
            if (offset + count < headerLength)
            {
                // Block device needs to be written in even chunks, so we'll add in as much
                // data from the file as possible.
                dataBuffer = new byte[headerLength];
                base.Read(dataBuffer, 0, headerLength);
                base.Seek(0L, SeekOrigin.Begin);
                Buffer.BlockCopy(headerData, offset, dataBuffer, 0, count);
                offset = 0;
                count = headerLength;
            }
            else
            {
                // The provided buffer has enough data to fill the needed blocks.
                dataBuffer = headerData;
            }

            base.Write(dataBuffer, offset, count);
            base.Flush();

            // Restores the disk position used by the buffering logic. Pending buffered writes are
            // not affected.
            if (base.Seek(basePosition, SeekOrigin.Begin) != basePosition)
            {
                throw new InvalidOperationException("Unable to seek to saved offset");
            }
        }

        private void FlushWrite(bool lastBlock)
        {
            if (writePos == 0 || !CanWrite) return;

            int padding;
            // If we're in the middle of the file then padding doesn't make sense, but writing
            // the whole blocks could save the OS time by avoiding memory copying if it's buffering,
            // and shouldn't be too bad for unbuffered writing.
            if (lastBlock)
            {
                // Need to round up in the case of partial last blocks - need to pad in order
                // to be able to truncate later and to ensure that there's room to write the data.
                padding = (int)RoundUpToBlockSize(writePos);
            }
            else
            {
                // If we had to write more than the outer buffer to write extra blocks,
                // then all that's left is recent data that won't fit into a block.
                padding = (int)RoundDownToBlockSize(writePos);
            }

            // Fewer bytes than one block are pending and this is not the last block, so nothing
            // can be written yet.
            if (padding == 0) return;

            // Must write entire blocks when dealing with unbuffered streams.
            var newPosition = basePosition + padding;
            long requiredPhysicalEof;
            // Pre-allocation happens only in chunks and only for intermediate flushes. The final
            // padded flush writes past physicalEof directly.
            if (newPosition > physicalEof && !lastBlock && PreAllocationChunkSize > 0)
            {
                requiredPhysicalEof = RoundUpToBlockSize(newPosition, (int)PreAllocationChunkSize);
                logger.Trace("Expanding pre-allocation from {0} to {1} to fit {2}",
                    physicalEof, requiredPhysicalEof, newPosition);
                SetLengthNative(requiredPhysicalEof);
            }

            var delta = padding - writePos;
            // Zeroes the padding so that no stale buffer contents reach the disk.
            if (delta > 0) writeBuffer.FillWith(0x00, writeBufferStartIndex + writePos, delta);

            try
            {
                base.Write(writeBuffer, writeBufferStartIndex, padding);
            }
            catch (Exception)
            {
                // The buffer needs to align with the block size for this to work without
                // buffering. Shouldn't happen since the main buffer would also need proper
                // alignment, but we might as well handle it just in case.
                var bufferHandle = GCHandle.Alloc(writeBuffer, GCHandleType.Pinned);
                try
                {
                    var bufferAddress = bufferHandle.AddrOfPinnedObject().ToInt64();
                    // Shifts the data to an aligned offset and retries the write, using the spare
                    // blockSize bytes at the end of the buffer.
                    var alignedPadding = (int)(blockSize - (bufferAddress % blockSize));
                    Buffer.BlockCopy(writeBuffer, writeBufferStartIndex, writeBuffer, alignedPadding, padding);
                    writeBufferStartIndex = alignedPadding;
                    base.Write(writeBuffer, writeBufferStartIndex, padding);
                }
                finally
                {
                    bufferHandle.Free();
                }
            }

            basePosition += padding;

            // Logical EOF is used for setting the EOF after disposing, so don't make it
            // go beyond what's been written.
            var dataEnd = basePosition - padding + Math.Min(writePos, padding);
            if (dataEnd > logicalEof) logicalEof = dataEnd;

            // Need to track the physical EOF in order to be able to decide when to pre-allocate.
            if (basePosition > physicalEof) physicalEof = basePosition;

            // After a last-block flush padding is at least writePos, so the buffer is always
            // emptied.
            if (writePos <= padding)
            {
                writePos = 0;
            }
            else
            {
                // Last block is incomplete - copy the remaining bytes to the beginning of the
                // buffer for the next go-around.
                Buffer.BlockCopy(writeBuffer, writeBufferStartIndex + padding, writeBuffer, writeBufferStartIndex, writePos - padding);
                writePos -= padding;
            }
        }

        private void SetLengthNative(long newEof)
        {
            // First we try to extend the file without actually writing anything, which won't work
            // for non-NTFS filesystems, and will need to be followed up by SetFileValidData().
            var fileInfo = new NativeMethods.FILE_END_OF_FILE_INFO { EndOfFile = newEof };
            // Sets EOF without writing any data. If this fails, the fallback goes through the base
            // SetLength using a length rounded to whole blocks.
            if (NativeMethods.SetFileInformationByHandle(nativeHandle, fileInfo))
            {
                physicalEof = newEof;
            }
            else
            {
                var cached = RoundUpToBlockSize(newEof);
                base.SetLength(cached);
                physicalEof = cached;
            }

            // Set the valid data length to shortcut all further zeroing.
            var validDataLength = CanSeek ? Math.Max(Length, newEof) : newEof;
            if (!NativeMethods.SetFileValidData(nativeHandle, validDataLength))
            {
                // By default only holders of SE_MANAGE_VOLUME_NAME (Perform volume maintenance tasks)
                // may do this, so this is fine - just won't be as fast as it could be.
                var win32Exception = new Win32Exception();
                logger.Debug(win32Exception, win32Exception.Message);
            }
        }

        private long RoundDownToBlockSize(long count)
        {
            if (count % blockSize == 0) return count;
            // Rounds down to a multiple of blockSize, e.g. with 4096: 5000 becomes 4096, 8192
            // stays 8192 and 100 becomes 0. Callers must handle a zero result, as FlushWrite does
            // by returning early.
            return (((count + (blockSize - 1)) / blockSize) - 1) * blockSize;
        }

        private long RoundUpToBlockSize(long count)
        {
            return RoundUpToBlockSize(count, blockSize);
        }

        public static long RoundUpToBlockSize(long count, int blockSize)
        {
            if (count % blockSize == 0) return count;
            // Rounds up to a multiple of blockSize, e.g. 5000 with 4096 becomes 8192. A zero count
            // stays zero, and blockSize must be non-zero.
            return ((count + (blockSize - 1)) / blockSize) * blockSize;
        }

        private static FileOptions GetOptions(FileOptions options)
        {
            // Adds the Win32 no-buffering flag, which FileOptions does not define, by casting it
            // into the options value.
            return options | (FileOptions)FILE_FLAG_NO_BUFFERING;
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
