using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renvinex.Utilities.Concurrency;
using Renvinex.Utilities.Exceptions;

namespace Renvinex.Utilities.Streams
{
    /// <summary>
    /// Asynchronously consumable write-only stream
    /// </summary>
    public class AsyncWriteStream : AsyncStream
    {
        /// <summary>
        /// Constructs an asynchronously consumable write-only stream
        /// </summary>
        /// <param name="innerStream">The stream to be used for underlying IO</param>
        /// <param name="leaveInnerStreamOpen">True to preserve the close state of the inner stream. False to close the inner stream at the end of this stream's life.</param>
        /// <param name="bufferSize">An integer indicating the number of bytes to include in each buffer</param>
        public AsyncWriteStream(Stream innerStream, bool leaveInnerStreamOpen = false, int bufferSize = 65536, int maxBufferCount = 16)
            : this(innerStream, leaveInnerStreamOpen, CancellationToken.None, bufferSize, maxBufferCount)
        {
        }

        /// <summary>
        /// Constructs an asynchronously consumable write-only stream
        /// </summary>
        /// <param name="innerStream">The stream to be used for underlying IO</param>
        /// <param name="leaveInnerStreamOpen">True to preserve the close state of the inner stream. False to close the inner stream at the end of this stream's life.</param>
        /// <param name="cancellationToken">A CancellationToken used to cancel underlying write operations</param>
        /// <param name="bufferSize">An integer indicating the number of bytes to include in each buffer</param>
        public AsyncWriteStream(Stream innerStream, bool leaveInnerStreamOpen, CancellationToken cancellationToken, int bufferSize = 65536, int maxBufferCount = 16)
            : base(innerStream, leaveInnerStreamOpen, bufferSize, maxBufferCount, cancellationToken)
        {
            VerifyStreamIsWritable();
            if (innerStream.CanTimeout)
            {
                // Only streams that support timeouts supply one; otherwise Timeout keeps the value
                // set by the base class.
                Timeout = innerStream.WriteTimeout;
            }
        }

        public override void Flush()
        {
            // Do nothing
        }

        #region Meaningless Stream Members
        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return Position; }
        }
        #endregion

        /// <summary>
        /// Write bytes to the underlying stream
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <exception cref="TimeoutException">This writer will timeout when any internal writes to the inner
        /// stream are blocked for Timeout milliseconds</exception>
        public override void Write(byte[] buffer, int offset, int count)
        {
            VerifyBufferParameters(buffer, offset, count);

            while (count > 0)
            {
                // ensure this stream hasn't failed prematurely and that it hasn't been
                // closed
                ThrowAmbientException();
                VerifyStreamIsOpen();

                if (asyncTask == null || dataQueue.IsAddingCompleted)
                {
                    // allow the data to go out of scope so it can be disposed
                    dataQueue = new BlockingCollection<DataBuffer>(dataQueue.BoundedCapacity);
                    // The writer task is started on the first Write, and again after it has ended
                    // and completed the queue.
                    asyncTask = Task.Factory.StartNew(WriteToInnerStream, cancellationToken, TaskCreationOptions.LongRunning, LongRunningTaskScheduler.Instance);
                }

                var data = GetDataBuffer();

                //  count will probably frequently be less than BufferSize
                data.Length = Math.Min(data.Capacity, count);

                // Copies out of the caller's array, so the caller may reuse it as soon as Write
                // returns even though the inner write happens later.
                System.Buffer.BlockCopy(buffer, offset, data.Data, 0, data.Length);
                count -= data.Length;
                offset += data.Length;

                try
                {
                    // Blocks while the queue holds maxBufferCount buffers, which limits memory to
                    // about bufferSize times maxBufferCount; 65536 by 16 is 1 MiB.
                    if (!dataQueue.TryAdd(data, Timeout, cancellationToken))
                    {
                        logger.Trace("AsyncWriteStream timed out. Time-out is {0} ms", Timeout);
                        if (Timeout == System.Threading.Timeout.Infinite)
                        {
                            throw new InvalidOperationException("We have officially entered the twilight zone!");
                        }
                        throw new TimeoutException();
                    }
                }
                catch (InvalidOperationException)
                {
                    //  Suppress this exception if there is one waiting for the write thread
                    ThrowAmbientException();
                    throw;
                }
            }
        }

        private void WriteToInnerStream()
        {
            try
            {
                // A restarted writer carries on from the bytes the previous one wrote.
                long innerWritePosition = position;
                DataBuffer data;
                // The loop ends when no buffer arrives within Timeout or the queue is completed; a
                // caller idle for longer than Timeout therefore stops the writer, and the next
                // Write starts a new one.
                while (dataQueue.TryTake(out data, Timeout, cancellationToken))
                {
                    InnerStream.Write(data.Data, 0, data.Length);
                    //  count is not important, position is safer 
                    innerWritePosition += data.Length;
                    // Position reflects only bytes already written to the inner stream, so Length
                    // lags behind what callers have passed to Write.
                    position = innerWritePosition;

                    // The buffer goes back to the pool only after a successful inner write; if the
                    // write throws it is not released.
                    ReleaseBuffer(data);
                }
            }
            catch (Exception e)
            {
                // The failure is kept for the producer, who sees it on its next Write through
                // ThrowAmbientException.
                ambientException = e.PreserveStackTrace();
            }
            finally
            {
                // Runs on every exit so a producer blocked in TryAdd is released rather than
                // waiting out the full Timeout.
                dataQueue.CompleteAdding();
            }
        }
    }
}
