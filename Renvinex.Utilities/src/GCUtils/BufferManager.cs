using System;
using System.Buffers;

namespace Renvinex.Utilities.GCUtils
{
    /// <summary>
    /// A pool of byte buffers, so large buffers are reused instead of left to the garbage
    /// collector. A buffer taken may be longer than asked for; its contents are undefined.
    /// </summary>
    public static class BufferManager
    {
        private static volatile ArrayPool<byte> Pool = CreatePool();

        private static ArrayPool<byte> CreatePool() => ArrayPool<byte>.Create(64 * 1024 * 1024, 64);

        /// <summary>Drops the pooled buffers, so the garbage collector can take them; buffers taken before may still be returned.</summary>
        public static void Clear()
        {
            Pool = CreatePool();
        }

        /// <summary>A full garbage collection that also compacts the large object heap, where the pooled buffers live.</summary>
        public static void CollectAndCompactLoh()
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }

        public static byte[] TakeBuffer(int size)
        {
            return Pool.Rent(Math.Max(size, 1));
        }

        /// <summary>
        /// Makes sure the buffer holds at least size bytes: a shorter (or no) buffer is returned and
        /// replaced, its first bytes copied into the new one when preserveContents is set.
        /// </summary>
        public static void TakeBuffer(ref byte[] buffer, int size, bool preserveContents = false)
        {
            if (buffer != null && buffer.Length >= size)
            {
                return;
            }
            byte[] newBuffer = TakeBuffer(size);
            if (buffer != null)
            {
                if (preserveContents)
                {
                    Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);
                }
                ReturnBuffer(buffer);
            }
            buffer = newBuffer;
        }

        public static void ReturnBuffer(byte[] buffer)
        {
            if (buffer == null)
            {
                return;
            }
            try
            {
                Pool.Return(buffer);
            }
            catch (ArgumentException)
            {
                // Not a buffer of the pool's sizes: left to the garbage collector.
            }
        }

        public static void ReturnBuffer(ref byte[] buffer)
        {
            ReturnBuffer(buffer);
            buffer = null;
        }
    }
}
