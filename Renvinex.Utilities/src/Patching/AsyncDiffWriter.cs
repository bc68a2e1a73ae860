using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Renvinex.Utilities.Patching
{
    /// <summary>
    /// Hands the calls of a diff writer to a task of its own, so the diff calculation does not
    /// wait for the writing (compression, encryption). The data is copied, as the caller reuses
    /// its buffers. A failure of the writer is thrown on the next call; disposing waits for the
    /// writes, then disposes the writer.
    /// </summary>
    public class AsyncDiffWriter : IDiffWriter
    {
        private readonly IDiffWriter writer;
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>(64);
        private readonly CancellationToken cancellationToken;
        private readonly Task worker;
        private Exception failure;
        private bool disposed;

        public AsyncDiffWriter(IDiffWriter writer, TaskFactory taskFactory, CancellationToken cancellationToken)
        {
            this.writer = writer;
            this.cancellationToken = cancellationToken;
            worker = taskFactory.StartNew(Run, cancellationToken);
        }

        public void WriteOldDataMarker(long length)
        {
            Enqueue(() => writer.WriteOldDataMarker(length));
        }

        public void WriteNewData(byte[] buffer, int offset, int count)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(buffer, offset, copy, 0, count);
            Enqueue(() => writer.WriteNewData(copy, 0, count));
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            queue.CompleteAdding();
            try
            {
                worker.Wait();
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
            }
            finally
            {
                writer.Dispose();
                queue.Dispose();
            }
            ThrowIfFailed();
        }

        private void Enqueue(Action action)
        {
            ThrowIfFailed();
            queue.Add(action, cancellationToken);
        }

        private void ThrowIfFailed()
        {
            Exception ex = failure;
            if (ex != null)
            {
                failure = null;
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        private void Run()
        {
            try
            {
                foreach (Action action in queue.GetConsumingEnumerable(cancellationToken))
                {
                    action();
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                failure = ex;
                // Nothing more is written; the callers learn of the failure on their next call.
                queue.CompleteAdding();
            }
        }
    }
}
