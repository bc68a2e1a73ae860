using System;
using System.Collections.Generic;
using System.Threading;

namespace Renvinex.Utilities.Concurrency
{
    /// <summary>
    /// Allows asynchronous calls to be made without using recursion.
    /// </summary>
    public sealed class AsyncEnumerator
    {
        private readonly AsyncCallback callback;
        private IEnumerator<int> enumerator;
        private int pendingAsyncOps;

        /// <summary>
        /// Initialises a new async enumerator.
        /// </summary>
        public AsyncEnumerator()
        {
            // Binds to the IAsyncResult overload, so every completion decrements the pending
            // count.
            callback = Advance;
        }

        /// <summary>
        /// Gets or sets the predicate to be executed when an exception is thrown.
        /// </summary>
        public Predicate<Exception> OnCatch { get; set; }

        /// <summary>
        /// Gets the callback to be passed to an async method.
        /// </summary>
        public AsyncCallback Callback => callback;

        /// <summary>
        /// Starts the enumeration of the specified enumerable.
        /// </summary>
        /// <param name="enumerable">The enumerable to be enumerated.</param>
        public void Start(IEnumerable<int> enumerable)
        {
            if (enumerable == null)
            {
                throw new ArgumentNullException(nameof(enumerable));
            }
            enumerator = enumerable.GetEnumerator();
            Concurrent.Queue(Advance);
        }

        /// <summary>
        /// Advances the enumerator until cancellation is requested or a concurrent call to BeginInvoke is made.
        /// </summary>
        private void Advance()
        {
            for (bool cancel;;)
            {
                try
                {
                    // The iterator yields how many async calls it has just started with Callback.
                    cancel = !enumerator.MoveNext();
                }
                catch (Exception e)
                {
                    // Without OnCatch, or when it returns true, a failure ends the enumeration.
                    cancel = OnCatch?.Invoke(e) ?? true;
                    if (!cancel)
                    {
                        continue;
                    }
                }
                if (cancel)
                {
                    enumerator?.Dispose();
                    break;
                }
                // Completions may land before the count is added. For example, yielding 2 after
                // two calls that already finished moves the count -1, -2, then back to 0, so this
                // loop carries on by itself.
                if (Interlocked.Add(ref pendingAsyncOps, enumerator.Current) != 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Advances the enumerator and - if there are no more concurrent invocations - starts the next one.
        /// </summary>
        /// <param name="ar">The async result.</param>
        private void Advance(IAsyncResult ar)
        {
            if (ar == null)
            {
                throw new ArgumentNullException(nameof(ar));
            }
            // Only the completion that brings the count to 0 resumes the iterator, on that
            // completion's thread.
            if (Interlocked.Decrement(ref pendingAsyncOps) == 0)
            {
                Advance();
            }
        }
    }
}
