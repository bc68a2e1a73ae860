using System.Threading;

namespace Renvinex.Utilities.Concurrency
{
    /// <summary>The reader/writer locks that <see cref="ReadOnlyLock"/> and <see cref="WriteLock"/> hold.</summary>
    public static class Locks
    {
        /// <summary>A new reader/writer lock that a thread may enter again while it holds it.</summary>
        public static ReaderWriterLockSlim GetLockInstance()
        {
            return new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        /// <summary>The machine-wide mutex of the name (created where it does not exist yet), not yet owned.</summary>
        public static Mutex GetMutex(string name)
        {
            return new Mutex(false, name);
        }

        /// <summary>Releases a mutex that the calling thread owns.</summary>
        public static void ReleaseMutex(Mutex mutex)
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>Holds the read lock of a reader/writer lock until it is disposed.</summary>
    public class ReadOnlyLock : BaseLock
    {
        public ReadOnlyLock(ReaderWriterLockSlim rwLock)
            : base(rwLock)
        {
            rwLock.EnterReadLock();
        }

        public override void Dispose()
        {
            rwLock.ExitReadLock();
        }
    }

    /// <summary>Holds the write lock of a reader/writer lock until it is disposed.</summary>
    public class WriteLock : BaseLock
    {
        public WriteLock(ReaderWriterLockSlim rwLock)
            : base(rwLock)
        {
            rwLock.EnterWriteLock();
        }

        public override void Dispose()
        {
            rwLock.ExitWriteLock();
        }
    }
}
