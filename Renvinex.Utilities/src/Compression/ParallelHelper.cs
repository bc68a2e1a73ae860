using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Renvinex.Utilities.Compression
{
    public static class ParallelHelper
    {
        /// <summary>
        /// Applies the selector to the items on several threads and yields the results in the order
        /// of the items, each as soon as it and those before it are done.
        /// </summary>
        public static IEnumerable<TResult> SelectAsOrdered<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, TResult> selector, CancellationToken cancellationToken, int threadCount)
        {
            return Partitioner.Create(source, EnumerablePartitionerOptions.NoBuffering)
                .AsParallel()
                .AsOrdered()
                .WithCancellation(cancellationToken)
                .WithDegreeOfParallelism(Math.Max(1, threadCount))
                .WithMergeOptions(ParallelMergeOptions.NotBuffered)
                .Select(selector);
        }
    }
}
