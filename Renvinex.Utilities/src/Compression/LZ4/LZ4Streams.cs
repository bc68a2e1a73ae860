/*
 * Frames data as LZ4 blocks and reads it back. The writer gathers bytes into a pooled 64 KiB block
 * and compresses and writes each block as soon as it fills. On Close it writes the last partial
 * block and a zero size, then returns its buffers to the pool. The reader reads one block header
 * at a time, checks the sizes, and decompresses or copies the block into a reused buffer. It
 * serves that block's bytes until they are used up, then reads the next block, stopping at the
 * zero size.
 */
using System;
using System.IO;
using Renvinex.Utilities.Streams;

namespace Renvinex.Utilities.Compression.LZ4
{
    /// <summary>
    /// Writes LZ4 blocks to the inner stream (after the "AN41" signature that
    /// <see cref="Compression.Extensions.Compress"/> writes): each block is its uncompressed size,
    /// its stored size and the data (LZ4, or as is when LZ4 does not make it smaller, then the
    /// stored size is negative); a zero size ends the stream.
    /// </summary>
    public class LZ4CompressionStream : WrapperStream
    {
        public const int BlockSize = 65536;

        /// <summary>
        /// Both buffers come from GCUtils.BufferManager and go back to it in Close; compressed is
        /// sized for the worst case of a full block, 65536 + 257 + 16 = 65809 bytes.
        /// </summary>
        private byte[] block = GCUtils.BufferManager.TakeBuffer(BlockSize);
        private byte[] compressed = GCUtils.BufferManager.TakeBuffer(LZ4.CalculateMaxCompressedSize(BlockSize));
        private int blockLength;
        /// <summary>
        /// Counts every byte written, including those still held in the block, and also serves as
        /// Position.
        /// </summary>
        private long length;

        public LZ4CompressionStream(Stream outputStream, bool leaveInnerStreamOpen = false)
            : base(outputStream, leaveInnerStreamOpen)
        {
        }

        public bool HighCompression { get; set; }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => length;

        public override long Position
        {
            get => length;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);
            while (count > 0)
            {
                // Fills the block up to BlockSize and writes it as soon as it is full. For
                // example, writing 150000 bytes writes two 65536-byte blocks at once and holds
                // 18928 until more data arrives or Close runs.
                int amount = Math.Min(count, BlockSize - blockLength);
                Buffer.BlockCopy(buffer, offset, block, blockLength, amount);
                blockLength += amount;
                length += amount;
                offset += amount;
                count -= amount;
                if (blockLength == BlockSize)
                {
                    WriteBlock();
                }
            }
        }

        private void WriteBlock()
        {
            if (blockLength == 0)
            {
                return;
            }
            Stream output = VerifyStreamIsOpen();
            int compressedLength = LZ4.Compress(block, 0, blockLength, compressed, 0, HighCompression);
            output.WriteInt32(blockLength);
            // Compress returns 0 when the result does not fit. In that case, or when LZ4 saves
            // nothing, the block is stored as is; a 1000-byte block that compresses to 1000 bytes
            // is written with stored size -1000.
            if (compressedLength > 0 && compressedLength < blockLength)
            {
                output.WriteInt32(compressedLength);
                output.Write(compressed, 0, compressedLength);
            }
            else
            {
                output.WriteInt32(-blockLength);
                output.Write(block, 0, blockLength);
            }
            // The block is emptied only after it has been written.
            blockLength = 0;
        }

        public override void Close()
        {
            // Only a stream that still has its inner stream and its block buffer writes the last
            // block and the zero terminator.
            if (InnerStream != null && block != null)
            {
                try
                {
                    // The last partial block goes out before the zero size that ends the stream,
                    // and the finally block returns the buffers even when writing fails.
                    WriteBlock();
                    InnerStream.WriteInt32(0);
                    InnerStream.Flush();
                }
                finally
                {
                    GCUtils.BufferManager.ReturnBuffer(ref block);
                    GCUtils.BufferManager.ReturnBuffer(ref compressed);
                }
            }
            base.Close();
        }
    }

    /// <summary>
    /// Reads the blocks that <see cref="LZ4CompressionStream"/> writes.
    /// </summary>
    public class LZ4DecompressionStream : WrapperStream
    {
        /// <summary>
        /// Grown to the largest block seen and reused; blockLength is the valid part and blockHead
        /// the bytes already served.
        /// </summary>
        private byte[] block = new byte[0];
        private byte[] compressed = new byte[0];
        private int blockLength;
        private int blockHead;
        private bool endOfStream;
        private long position;

        public LZ4DecompressionStream(Stream inputStream, bool leaveInnerStreamOpen = false)
            : base(inputStream, leaveInnerStreamOpen)
        {
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Position
        {
            get => position;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);
            int total = 0;
            while (count > 0)
            {
                // Both counters start at 0, so the first Read loads a block. At the end, Read
                // returns the bytes gathered so far, which is 0 once everything has been served.
                if (blockHead == blockLength && !ReadBlock())
                {
                    break;
                }
                int amount = Math.Min(count, blockLength - blockHead);
                Buffer.BlockCopy(block, blockHead, buffer, offset, amount);
                blockHead += amount;
                offset += amount;
                count -= amount;
                total += amount;
            }
            position += total;
            return total;
        }

        private bool ReadBlock()
        {
            if (endOfStream)
            {
                return false;
            }
            Stream input = VerifyStreamIsOpen();
            int size = input.ReadInt32();
            if (size == 0)
            {
                endOfStream = true;
                return false;
            }
            int storedSize = input.ReadInt32();
            // A block must give 1 to BlockSize bytes and store no more than the LZ4 bound for its
            // size, such as 65809 for a full block. A zero stored size is never valid.
            if (size < 0 || size > LZ4CompressionStream.BlockSize || storedSize == 0 || Math.Abs(storedSize) > LZ4.CalculateMaxCompressedSize(size))
            {
                throw new InvalidDataException($"Invalid LZ4 block sizes ({size}, {storedSize})");
            }
            if (block.Length < size)
            {
                block = new byte[size];
            }
            // A negative stored size means the block was stored as is, so size bytes are read
            // directly.
            if (storedSize < 0)
            {
                input.ReadBuffer(block, 0, size);
            }
            else
            {
                if (compressed.Length < storedSize)
                {
                    compressed = new byte[storedSize];
                }
                input.ReadBuffer(compressed, 0, storedSize);
                // Decompress throws InvalidDataException unless it yields exactly size bytes.
                LZ4.Decompress(compressed, 0, storedSize, block, 0, size);
            }
            blockLength = size;
            blockHead = 0;
            return true;
        }
    }
}
