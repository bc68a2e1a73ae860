using NLog;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Streams;
using System;
using System.IO;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// Stream based implementation of a binary "diff" (well, delta-blocking version thereof) calculator/writer.
    /// </summary>
    /// <design>
    /// With regards to implementation, I intentionally didn't use a stream object as the output to write to, since I'd
    /// have had to abstract away writing variable length integers into something other than just byte arrays.
    /// </design>
    public class DeltaBlockingDiffCalculator : IDiffCalculator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The maximum number of MiB to which a data buffer may be expanded for handling split runs.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Technically it should never be more than double the maximum data block length (<see cref="BinaryDeltaChunkSize"/>), but the
        /// size includes space for non-conforming data around blocks of conforming data...
        /// </para>
        /// <para>
        /// The need to expand the buffer arises because there is virtually no telling how large a continuous span of data will be, so we
        /// may end up with a situation where there is a large run of both old and new data that spills over into the next buffer. To accommodate
        /// this, we grow the buffer as necessary. We cannot, however, properly accommodate this indefinitely, so there must be a decent limit to
        /// the size to which the buffer can be extended.
        /// </para>
        /// </remarks>
        public static readonly int MAX_EXTENDED_BUFFER_SIZE_MB = 8;

        private readonly int deltaBlockSize;
        private readonly int writeBlockSize;
        private readonly IDiffWriter writer;

        private byte[] oldBuffer;
        private int oldBufferTail;
        private int oldBufferHead;
        private byte[] newBuffer;
        private int newBufferTail;
        private int newBufferHead;
        private bool disposed;
        private long currentRunLength;
        private bool currentRunIsNewData;
        private bool oldDataComplete;
        private bool newDataComplete;

        /// <summary>
        /// Instantiate a diff calculator that uses the specified writer for output.
        /// </summary>
        /// <param name="writer">The writer to use for transferring data.</param>
        /// <param name="deltaBlockSize">
        /// The size of any conforming data block. See <see cref="ConformingBinaryDeltaChunkSize"/>.
        /// Any non-conforming trailing data will be shorter.
        /// </param>
        /// <param name="writeBlockSize">
        /// The block-size in which to write to the <see cref="IDiffWriter"/>.
        /// This is done when there is no match between the old and new data sets, and the instance "flushes" the data
        /// into the writer.
        /// </param>
        public DeltaBlockingDiffCalculator(IDiffWriter writer, int deltaBlockSize, int writeBlockSize)
        {
            this.writer = writer;
            this.deltaBlockSize = deltaBlockSize;
            this.writeBlockSize = writeBlockSize;

            this.oldBuffer = GCUtils.BufferManager.TakeBuffer(1048576);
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
                this.CompareAndFlushFinalBlocks();
            }
            finally
            {
                GCUtils.BufferManager.ReturnBuffer(ref this.oldBuffer);
                GCUtils.BufferManager.ReturnBuffer(ref this.newBuffer);

                this.writer.Dispose();
            }
        }

        /// <summary>
        /// Write old data.
        /// </summary>
        /// <param name="buffer">The source buffer.</param>
        /// <param name="offset">The offset from whence to start reading.</param>
        /// <param name="count">The maximum number of bytes to be transferred.</param>
        /// <remarks>
        /// Old data must be reported first, followed by the new/current data.
        /// </remarks>
        public void WriteOldData(byte[] buffer, int offset, int count)
        {
            WrapperStream.VerifyBufferParameters(buffer, offset, count);

            if (this.oldDataComplete)
            {
                throw new InvalidOperationException("Unable to write old data once marked as complete");
            }

            // Should the new data buffer already have been flushed and the sket flagged as complete, then
            // there's no point in continuing, since we can be certain that there _is_ no match... all we need
            // to do is pump the remainer into the writer.
            if (this.newDataComplete && (this.newBufferHead == this.newBufferTail) &&
                (!this.currentRunIsNewData || (this.currentRunLength <= 0)))
            {
                return;
            }

            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(DeltaBlockingDiffCalculator), "Unable to write old data once the calculator has been disposed");
            }

            // Available space in the buffer?
            while (count > 0)
            {
                int availableBufferSpace = this.oldBuffer.Length - this.oldBufferTail;
                if (availableBufferSpace == 0)
                {
                    this.CheckOldBufferSpace(count);
                    availableBufferSpace = this.oldBuffer.Length - this.oldBufferTail;

                    if (availableBufferSpace == 0)
                    {
                        throw new InvalidDataException("Old data buffer is full");
                    }
                }

                int transferLength = Math.Min(availableBufferSpace, count);
                Buffer.BlockCopy(buffer, offset, this.oldBuffer, this.oldBufferTail, transferLength);
                this.oldBufferTail += transferLength;
                offset += transferLength;
                count -= transferLength;

                this.CompareBlocks();
            }
        }

        /// <summary>
        /// Signals that all old data has been written.
        /// </summary>
        /// <remarks>
        /// Any data remaining in the buffer may still be matched against the current data since the other side may be
        /// continuing to send new data.
        /// </remarks>
        public void SignalOldDataComplete()
        {
            this.oldDataComplete = true;
            this.CompareBlocks();
        }

        /// <summary>
        /// Write new data.
        /// </summary>
        /// <param name="buffer">The source buffer.</param>
        /// <param name="offset">The offset from whence to start reading.</param>
        /// <param name="count">The maximum number of bytes to be transferred.</param>
        /// <remarks>
        /// Old data must be reported first, followed by the new/current data.
        /// </remarks>
        public void WriteNewData(byte[] buffer, int offset, int count)
        {
            WrapperStream.VerifyBufferParameters(buffer, offset, count);

            if (this.newDataComplete)
            {
                throw new InvalidOperationException("Unable to write new data once marked as complete");
            }

            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(DeltaBlockingDiffCalculator), "Unable to write new data once the calculator has been disposed");
            }

            // Available space in the buffer?
            while (count > 0)
            {
                int availableBufferSpace = this.newBuffer.Length - this.newBufferTail;
                if (availableBufferSpace == 0)
                {
                    this.CheckNewBufferSpace(count);
                    availableBufferSpace = this.newBuffer.Length - this.newBufferTail;

                    if (availableBufferSpace == 0)
                    {
                        throw new InvalidDataException("New data buffer is full");
                    }
                }

                int transferLength = Math.Min(availableBufferSpace, count);
                Buffer.BlockCopy(buffer, offset, this.newBuffer, this.newBufferTail, transferLength);
                this.newBufferTail += transferLength;
                offset += transferLength;
                count -= transferLength;

                this.CompareBlocks();
            }
        }

        /// <summary>
        /// Signals to this instance that all new data has been written.
        /// </summary>
        public void SignalNewDataComplete()
        {
            this.newDataComplete = true;
            this.CompareBlocks();
        }

        /// <summary>
        /// Compare blocks of data to spot corresondence.
        /// </summary>
        /// <remarks>
        /// This method must always be called after any changes to data in either buffer to determine if all the data confirms to a discovery of either a similar or differing data sequence.
        /// </remarks>
        private void CompareBlocks()
        {
            int oldDataAvailable = this.oldBufferTail - this.oldBufferHead;
            int newDataAvailable = this.newBufferTail - this.newBufferHead;

            while (oldDataAvailable >= this.deltaBlockSize && newDataAvailable >= this.deltaBlockSize)
            {
                this.CompareData(this.deltaBlockSize);
                oldDataAvailable -= this.deltaBlockSize;
                newDataAvailable -= this.deltaBlockSize;
            }

            // Any old data will always be same-or-more length, but any remaining new data should just be flushed...
            if (this.oldDataComplete && newDataAvailable > oldDataAvailable)
            {
                // Flag this as a new-data run.
                this.IncrementNewRun(newDataAvailable);

                // Since we're flushing this new data anyway, let the old data tail catch up so it matches the
                // new in size. It'll mean the old data is considered missing, but there is so much new data there as it
                // is, the old data will be discarded anyway...
                this.oldBufferHead += oldDataAvailable;
            }

            // Any new data will always be same-or-longer, but any remaining old data can safely be discarded...
            if (this.newDataComplete && oldDataAvailable > newDataAvailable)
            {
                this.CompareData(newDataAvailable);
            }

            // Any remaining data will be a partial block, which might partly match, but we must keep around for
            // further comparing in case more is coming by way of the writing methods...
        }

        /// <summary>
        /// Compare a discrete set of data.
        /// </summary>
        /// <param name="dataLengthToCompare">How much data to compare at once.</param>
        private void CompareData(int dataLengthToCompare)
        {
            if (this.oldBuffer.ContentsEquals(this.oldBufferHead, this.newBuffer, this.newBufferHead, dataLengthToCompare))
            {
                // Same data.
                this.IncrementOldRun(dataLengthToCompare);

                // Still need to move the new buffer head?
                this.newBufferHead += dataLengthToCompare;
            }
            else
            {
                // Different data.
                this.IncrementNewRun(dataLengthToCompare);

                // Still need to move the old buffer head?
                this.oldBufferHead += dataLengthToCompare;
            }
        }

        /// <summary>
        /// Move the head of the old-data buffer data by a certain value.
        /// </summary>
        /// <param name="incrementValue">The value to move the head of the buffer by.</param>
        private void IncrementOldRun(int incrementValue)
        {
            // If this is a switch from a previous new-things, the writer needs to know how much new stuff was found...
            if (this.currentRunIsNewData && (this.currentRunLength > 0))
            {
                this.FlushNewData();
                this.currentRunLength = 0; // No-longer new data.
            }

            this.currentRunIsNewData = false;
            this.currentRunLength += incrementValue;
            this.oldBufferHead += incrementValue;
            this.CheckBufferSpace();
        }

        /// <summary>
        /// Move the head of the new-data buffer data by a certain value.
        /// </summary>
        /// <param name="incrementValue">The value to move the head of the buffer by.</param>
        private void IncrementNewRun(int incrementValue)
        {
            // If this has switched from marking old stuff, the writer needs to know how much stuff was the same...
            if (!this.currentRunIsNewData && (this.currentRunLength > 0))
            {
                this.FlushOldDataMarker();
                this.currentRunLength = 0;
            }

            this.currentRunIsNewData = true;
            this.currentRunLength += incrementValue;
            this.newBufferHead += incrementValue;
            this.CheckBufferSpace();
        }

        private void CheckBufferSpace()
        {
            this.CheckOldBufferSpace(0);
            this.CheckNewBufferSpace(0);
        }

        private void CheckOldBufferSpace(int spaceNeeded)
        {
            if (this.oldBufferHead == this.oldBuffer.Length)
            {
                this.oldBufferHead = 0;
                this.oldBufferTail = 0;
            }
            else if (this.oldBufferTail == this.oldBuffer.Length)
            {
                if (this.oldBufferHead == 0)
                {
                    if (spaceNeeded > 0)
                    {
                        // Cannot simply move data to the beginning of buffer, need to expand the buffer space...
                        int newCapacity = this.oldBuffer.Length + Math.Max(this.deltaBlockSize, spaceNeeded);
                        this.ValidateExtendedBufferSize(newCapacity);
                        logger.Debug("Growing old buffer to {0} bytes", newCapacity);
                        GCUtils.BufferManager.TakeBuffer(ref this.oldBuffer, newCapacity, true);
                    }
                }
                else
                {
                    // Move data back to beginning of buffer.
                    Buffer.BlockCopy(
                        this.oldBuffer,
                        this.oldBufferHead,
                        this.oldBuffer,
                        0,
                        this.oldBufferTail - this.oldBufferHead);

                    this.oldBufferTail -= this.oldBufferHead;
                    this.oldBufferHead = 0;
                }
            }
        }

        private void CheckNewBufferSpace(int spaceNeeded)
        {
            if (this.newBufferHead == this.newBuffer.Length)
            {
                this.FlushNewData();
                this.newBufferHead = 0;
                this.newBufferTail = 0;
            }
            else if (this.newBufferTail == this.newBuffer.Length)
            {
                if (this.currentRunIsNewData && (this.currentRunLength > 0))
                {
                    if (this.currentRunLength >= this.newBufferHead)
                    {
                        // All data before the head belongs to the current run; write it out so the buffer can be compacted.
                        this.FlushNewData();
                    }

                    if (this.currentRunLength < this.newBufferHead)
                    {
                        // There's some pre-head data in the buffer to be flushed... Copy it back to start of buffer.
                        // Note this is probably a smallish amount of data, so a massive data copy is unlikely.
                        int bytesBeforeHead = (int)this.currentRunLength;
                        Buffer.BlockCopy(
                            this.newBuffer,
                            this.newBufferHead - bytesBeforeHead,
                            this.newBuffer,
                            0,
                            this.newBufferTail - this.newBufferHead + bytesBeforeHead);
                        this.newBufferTail -= this.newBufferHead - bytesBeforeHead;
                        this.newBufferHead = bytesBeforeHead;
                    }
                }
                else
                {
                    if (this.newBufferHead == 0)
                    {
                        if (spaceNeeded > 0)
                        {
                            // Cannot simply move data to the beginning of buffer, need to expand the buffer space...
                            int newCapacity = this.newBuffer.Length + Math.Max(this.deltaBlockSize, spaceNeeded);
                            this.ValidateExtendedBufferSize(newCapacity);
                            logger.Debug("Growing new buffer to {0} bytes", newCapacity);
                            GCUtils.BufferManager.TakeBuffer(ref this.newBuffer, newCapacity, true);
                        }
                    }
                    else
                    {
                        // Move data back to beginning of buffer.
                        Buffer.BlockCopy(
                            this.newBuffer,
                            this.newBufferHead,
                            this.newBuffer,
                            0,
                            this.newBufferTail - this.newBufferHead);
                        this.newBufferTail -= this.newBufferHead;
                        this.newBufferHead = 0;
                    }
                }
            }
        }

        private void ValidateExtendedBufferSize(int newSize)
        {
            if (newSize > (MAX_EXTENDED_BUFFER_SIZE_MB * (1024 * 1024)))
            {
                throw new InvalidDataException("Data buffer requires more than the maximum capacity");
            }
        }

        /// <summary>
        /// Compare remaining blocks of data and compile a final resultset.
        /// </summary>
        /// <remarks>
        /// This method should only be called once all data has been pushed to buffers.
        /// </remarks>
        private void CompareAndFlushFinalBlocks()
        {
            this.CompareBlocks();

            // There might be some tail data left in the buffers that wasn't large enough for the normal
            // block compare process. We need to evaluate it and run with it as we are at the end of both data sets...
            int oldDataAvailable = this.oldBufferTail - this.oldBufferHead;
            int newDataAvailable = this.newBufferTail - this.newBufferHead;

            if (oldDataAvailable >= this.deltaBlockSize && newDataAvailable >= this.deltaBlockSize)
            {
                throw new InvalidDataException("The final blocks must be partial or empty");
            }

            if (oldDataAvailable > 0)
            {
                if (newDataAvailable > 0)
                {
                    if (oldDataAvailable < newDataAvailable || !this.oldBuffer.ContentsEquals(this.oldBufferHead, this.newBuffer, this.newBufferHead, newDataAvailable))
                    {
                        this.IncrementNewRun(newDataAvailable);
                    }
                    else
                    {
                        this.IncrementOldRun(newDataAvailable); // The old data is longer than the remaining (identical) new data.
                    }
                }
            }
            else if (newDataAvailable > 0)
            {
                this.IncrementNewRun(newDataAvailable);
            }

            this.FlushOldDataMarker();
            this.FlushNewData();
        }

        /// <summary>
        /// Write the current amount of old data, if any, to diff result.
        /// </summary>
        /// <remarks>
        /// This method resets the on-going count of unchanged data at the quick.
        /// </remarks>
        private void FlushOldDataMarker()
        {
            if (!this.currentRunIsNewData && this.currentRunLength > 0)
            {
                this.writer.WriteOldDataMarker(this.currentRunLength);
                this.currentRunLength = 0;
            }
        }

        /// <summary>
        /// Write the current amount of new data, if any, to diff result.
        /// </summary>
        private void FlushNewData()
        {
            if (this.currentRunLength > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(this.currentRunLength));
            }

            while (this.currentRunIsNewData && this.currentRunLength > 0)
            {
                int transferLength = Math.Min((int)this.currentRunLength, this.writeBlockSize);
                this.writer.WriteNewData(this.newBuffer, (this.newBufferHead - (int)this.currentRunLength), transferLength);
                this.currentRunLength -= transferLength;
            }
        }
    } // Type
} // Namespace
