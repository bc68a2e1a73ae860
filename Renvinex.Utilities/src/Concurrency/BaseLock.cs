using System;
using System.Threading;

namespace Renvinex.Utilities.Concurrency
{
    /// <summary>
    /// Represents a lock that allows recursion.
    /// </summary>
    public abstract class BaseLock : IDisposable
    {
        /// <summary>
        /// The reader writer lock.
        /// </summary>
        protected readonly ReaderWriterLockSlim rwLock;

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Initialises a new lock.
        /// </summary>
        /// 
        /// <param name="rwLock">
        /// The reader writer lock.
        /// </param>
        protected BaseLock(ReaderWriterLockSlim rwLock)
        {
            // The lock is stored as passed, without a null check; derived classes decide in
            // Dispose how it is released.
            this.rwLock = rwLock;
        }
    }
}
