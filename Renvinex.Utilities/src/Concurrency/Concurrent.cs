using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvinex.Utilities.Collections;
using Renvinex.Utilities.Settings;

namespace Renvinex.Utilities.Concurrency
{
    /// <summary>
    /// Provides the concurrency extensions.
    /// </summary>
    public static class Concurrent
    {
        /// <summary>
        /// The concurrency disabled flag.
        /// </summary>
        public static readonly bool ConcurrencyDisabled = AppDotConfig.GetAppSetting("ConcurrencyDisabled", false) || System.Diagnostics.Debugger.IsAttached;

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The default parallel options.
        /// </summary>
        private static readonly ParallelOptions defaultOptions = new ParallelOptions();

        /// <summary>
        /// Gets an enumerable collection of consumers that returns an item as soon as it is available.
        /// </summary>
        /// 
        /// <typeparam name="T">
        /// The type of the enumerable.
        /// </typeparam>
        /// 
        /// <param name="source">
        /// The source enumerable.
        /// </param>
        /// 
        /// <param name="maxQueueLength">
        /// The maximum queue length.
        /// </param>
        /// 
        /// <returns>
        /// An enumerable collection of items consumed from the source enumerable.
        /// </returns>
        public static System.Collections.Generic.IEnumerable<T> GetAsync<T>(this System.Collections.Generic.IEnumerable<T> source, int maxQueueLength)
        {
            // Lengths of 1 or less, including 0 and negatives, return the source unchanged, so
            // items are produced lazily on the consumer's thread.
            if (maxQueueLength <= 1)
            {
                return source;
            }
            // Bounded: the producer blocks in Add while maxQueueLength items wait, so it never
            // runs more than that far ahead of the consumer.
            var queue = new BlockingCollection<T>(maxQueueLength);
            LongRunningTaskScheduler.Factory.StartNew(() =>
            {
                try
                {
                    foreach (var item in source)
                    {
                        queue.Add(item);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, e.Message);
                }
                finally
                {
                    // Ends the consuming enumerable once the queue drains; without it the consumer
                    // would wait forever.
                    queue.CompleteAdding();
                }
            });
            // Items arrive in source order, each as soon as it is added.
            return queue.GetConsumingEnumerable();
        }

        /// <summary>
        /// Gets an enumerable collection of consumers that returns an item as soon as it is available.
        /// </summary>
        /// 
        /// <typeparam name="T">
        /// The type of the enumerable.
        /// </typeparam>
        /// 
        /// <param name="source">
        /// The source enumerable.
        /// </param>
        /// 
        /// <param name="maxQueueLength">
        /// The maximum queue length.
        /// </param>
        /// 
        /// <param name="maxDegreeOfParallelism">
        /// The maximum degree of parallelism.
        /// </param>
        /// 
        /// <returns>
        /// An enumerable collection of items consumed from the source enumerable.
        /// </returns>
        public static System.Collections.Generic.IEnumerable<T> GetAsync<T>(this System.Collections.Generic.IEnumerable<T> source, int maxQueueLength, int maxDegreeOfParallelism)
        {
            // Here a queue length of 1 still prefetches; only 0, or a parallelism of 1 or less,
            // returns the source unchanged.
            if (maxQueueLength == 0 || maxDegreeOfParallelism <= 1)
            {
                return source;
            }
            var queue = new BlockingCollection<T>(maxQueueLength);
            var options = new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism };
            // Runs on Task.Factory rather than the long-running scheduler, and iterations add
            // concurrently, so queue order need not match source order.
            Task.Factory.StartNew(() =>
            {
                // Add blocks while the queue is full, so all parallel workers wait on the
                // consumer.
                try
                {
                    Parallel.ForEach(source, options, queue.Add);
                }
                catch (Exception e)
                {
                    logger.Error(e, e.Message);
                }
                finally
                {
                    queue.CompleteAdding();
                }
            });
            return queue.GetConsumingEnumerable();
        }

        /// <summary>
        /// Executes a for-each operation on an System.Collections.Generic.IEnumerable{T} in which iterations may run in parallel.
        /// </summary>
        /// 
        /// <typeparam name="T">
        /// The type of the enumerable.
        /// </typeparam>
        /// 
        /// <param name="source">
        /// An System.Collections.Generic.IEnumerable{T} data source.
        /// </param>
        /// 
        /// <param name="body">
        /// An Action{T} delegate that is invoked once per iteration.
        /// </param>
        public static void ForEachConcurrently<T>(this System.Collections.Generic.IEnumerable<T> source, Action<T> body)
        {
            // The shared default options leave parallelism unlimited.
            ForEachConcurrently(source, true, defaultOptions, body);
        }

        /// <summary>
        /// Executes a for-each operation on an System.Collections.Generic.IEnumerable{T} in which iterations may run in parallel.
        /// </summary>
        /// 
        /// <typeparam name="T">
        /// The type of the enumerable.
        /// </typeparam>
        /// 
        /// <param name="source">
        /// An System.Collections.Generic.IEnumerable{T} data source.
        /// </param>
        /// 
        /// <param name="body">
        /// An Action{T} delegate that is invoked once per iteration.
        /// </param>
        /// 
        /// <param name="parallelOptions">
        /// A System.Threading.Tasks.ParallelOptions instance that configures the behaviour of this operation.
        /// </param>
        public static void ForEachConcurrently<T>(this System.Collections.Generic.IEnumerable<T> source, bool allowConcurrency, ParallelOptions parallelOptions, Action<T> body)
        {
            // Runs sequentially when disabled by the setting, by a debugger attached at type
            // initialisation, or by the caller.
            if (ConcurrencyDisabled || !allowConcurrency)
            {
                source.ForEach(body);
                return;
            }
            try
            {
                Parallel.ForEach(source, parallelOptions, body);
            }
            catch (AggregateException e)
            {
                // Throws an unwrapped exception when one can be chosen; the bare rethrow keeps the
                // aggregate only when this returns.
                PropagateAggregateException(e);
                throw;
            }
        }

        /// <summary>
        /// Executes a for operation on an integer interval in which iterations may run in parallel.
        /// </summary>
        /// 
        /// <param name="fromInclusive">
        /// The value of the integer interval (inclusive).
        /// </param>
        /// 
        /// <param name="toExclusive">
        /// The end value of the integer interval (exclusive).
        /// </param>
        /// 
        /// <param name="body">
        /// An Action{int} delegate that is invoked once per iteration.
        /// </param>
        public static void For(int fromInclusive, int toExclusive, Action<int> body)
        {
            For(fromInclusive, toExclusive, defaultOptions, body);
        }

        /// <summary>
        /// Executes a for operation on an integer interval in which iterations may run in parallel.
        /// </summary>
        /// 
        /// <param name="fromInclusive">
        /// The value of the integer interval (inclusive).
        /// </param>
        /// 
        /// <param name="toExclusive">
        /// The end value of the integer interval (exclusive).
        /// </param>
        /// 
        /// <param name="parallelOptions">
        /// A System.Threading.Tasks.ParallelOptions instance that configures the behaviour of this operation.
        /// </param>
        /// 
        /// <param name="body">
        /// An Action{int} delegate that is invoked once per iteration.
        /// </param>
        public static void For(int fromInclusive, int toExclusive, ParallelOptions parallelOptions, Action<int> body)
        {
            For(fromInclusive, toExclusive, true, parallelOptions, body);
        }

        /// <summary>
        /// Executes a for operation on an integer interval in which iterations may run in parallel.
        /// </summary>
        /// 
        /// <param name="fromInclusive">
        /// The value of the integer interval (inclusive).
        /// </param>
        /// 
        /// <param name="toExclusive">
        /// The end value of the integer interval (exclusive).
        /// </param>
        /// 
        /// <param name="allowConcurrency">
        /// The concurrency flag.
        /// </param>
        /// 
        /// <param name="parallelOptions">
        /// A System.Threading.Tasks.ParallelOptions instance that configures the behaviour of this operation.
        /// </param>
        /// 
        /// <param name="body">
        /// An Action{int} delegate that is invoked once per iteration.
        /// </param>
        public static void For(int fromInclusive, int toExclusive, bool allowConcurrency, ParallelOptions parallelOptions, Action<int> body)
        {
            // An empty interval (fromInclusive >= toExclusive) calls body zero times on either
            // path. The sequential loop stops at the first exception, which propagates unwrapped.
            if (!allowConcurrency || ConcurrencyDisabled)
            {
                for (var i = fromInclusive; i < toExclusive; i++)
                {
                    body(i);
                }
                return;
            }
            try
            {
                Parallel.For(fromInclusive, toExclusive, parallelOptions, body);
            }
            catch (AggregateException e)
            {
                PropagateAggregateException(e);
                throw;
            }
        }

        /// <summary>
        /// Unpacks and re-throws any aggregate exceptions.
        /// </summary>
        private static void PropagateAggregateException(AggregateException e)
        {
            // The whole aggregate, with every inner exception and trace, is logged before at most
            // one of them is thrown.
            logger.Debug(e, "Aggregate exception: " + e.Message);
            // A single failure is rethrown as its own type, so callers can catch it as if the loop
            // were sequential.
            if (e.InnerExceptions.Count == 1 && e.InnerException != null)
            {
                Exception restored;
                try
                {
                    // A new instance with the aggregate as inner exception keeps the original
                    // stack trace reachable; types without a (string, Exception) constructor fail
                    // here and fall back.
                    restored = (Exception)Activator.CreateInstance(e.InnerException.GetType(), e.InnerException.Message, e);
                }
                catch (Exception)
                {
                    restored = null;
                }
                if (restored != null)
                {
                    throw restored;
                }
                // Throwing the original object again replaces its stack trace with this point.
                throw e.InnerException;
            }
            // With several failures, out-of-memory wins over cancellation; otherwise this returns
            // and the caller rethrows the aggregate.
            var oom = e.InnerExceptions.OfType<OutOfMemoryException>().FirstOrDefault();
            if (oom != null) throw oom;
            var oce = e.InnerExceptions.OfType<OperationCanceledException>().FirstOrDefault();
            if (oce != null) throw oce;
        }

        /// <summary>
        /// Queues the specified task.
        /// </summary>
        /// 
        /// <param name="action">
        /// The task to queue.
        /// </param>
        public static void Queue(Action action)
        {
            // Exceptions from the action are logged and swallowed, so the queued task never faults
            // and the caller never sees the failure.
            LongRunningTaskScheduler.Factory.StartNew(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    logger.Error(e, e.Message);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, LongRunningTaskScheduler.Instance);
        }

        /// <summary>
        /// Queues the specified task.
        /// </summary>
        /// 
        /// <param name="action">
        /// The task to queue.
        /// </param>
        /// 
        /// <param name="context">
        /// The context.
        /// </param>
        public static void Queue<T>(Action<T> action, T context)
        {
            // The context travels as the task's state object and is cast back to T; failures are
            // handled as above.
            LongRunningTaskScheduler.Factory.StartNew(contextObject =>
            {
                try
                {
                    action((T)contextObject);
                }
                catch (Exception e)
                {
                    logger.Error(e, e.Message);
                }
            }, context, CancellationToken.None, TaskCreationOptions.LongRunning, LongRunningTaskScheduler.Instance);
        }
    }
}
