using NLog;
using Renvinex.Utilities.Streams;
using System;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// Effectively bypasses all patch generation logic, sending all data across to be written.
    /// </summary>
    public class NonPatchingDiffCalculator : IDiffCalculator
    {
        private readonly int writeBlockSize;
        private readonly IDiffWriter writer;

        private byte[] newBuffer;
        private int newBufferHead;
        private int newBufferTail;
        private bool disposed;

        /// <summary>
        /// Instantiate a diff calculator that uses the specified writer for output.
        /// </summary>
        /// <param name="writer">The writer to use for transferring data.</param>
        /// <param name="writeBlockSize">
        /// The block-size in which to write new data regardless of what is provided.
        /// This is done to avoid massive data sizes that glitch the progress reporter.
        /// </param>
        public NonPatchingDiffCalculator(IDiffWriter writer, int writeBlockSize)
        {
            this.writer = writer;
            this.writeBlockSize = writeBlockSize;

            this.newBuffer = GCUtils.BufferManager.TakeBuffer(1048576);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;

            try
            {
                this.Flush();
            }
            finally
            {
                GCUtils.BufferManager.ReturnBuffer(ref this.newBuffer);

                this.writer.Dispose();
            }
        }

        private void Flush()
        {
            int availableLength = this.newBufferTail - this.newBufferHead;

            while (availableLength > 0)
            {
                int transferLength = Math.Min(availableLength, this.writeBlockSize);
                this.writer.WriteNewData(this.newBuffer, this.newBufferHead, transferLength);
                availableLength -= transferLength;
                this.newBufferHead += transferLength;
            }

            this.newBufferHead = 0;
            this.newBufferTail = 0;
        }

        /// <summary>
        /// No-op.
        /// </summary>
        /// <param name="buffer">Does nothing.</param>
        /// <param name="offset">Does nothing.</param>
        /// <param name="count">Does nothing.</param>
        public void WriteOldData(byte[] buffer, int offset, int count)
        {
            // This patcher wants no old data...
        }

        /// <summary>
        /// Write the specified new-data blocks to the calculation result.
        /// </summary>
        /// <param name="buffer">The source buffer.</param>
        /// <param name="offset">The offset from whence to start reading.</param>
        /// <param name="count">The maximum number of bytes to be transferred.</param>
        public void WriteNewData(byte[] buffer, int offset, int count)
        {
            WrapperStream.VerifyBufferParameters(buffer, offset, count);

            while (count > 0)
            {
                int availableBufferSpace = this.newBuffer.Length - this.newBufferTail;
                if (availableBufferSpace == 0)
                {
                    this.Flush();
                    availableBufferSpace = this.newBuffer.Length - this.newBufferTail;
                }

                int transferLength = Math.Min(availableBufferSpace, count);
                Buffer.BlockCopy(buffer, offset, this.newBuffer, this.newBufferTail, transferLength);
                this.newBufferTail += transferLength;
                offset += transferLength;
                count -= transferLength;
            }
        }

        /// <summary>
        /// No-op.
        /// </summary>
        public void SignalOldDataComplete()
        {
            // No-op as no old data was written.
        }

        /// <inheritdoc />
        public void SignalNewDataComplete()
        {
            // No post-processing to be done.
        }
    } // Type
} // Namespace
