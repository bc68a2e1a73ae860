using System;
using System.Runtime.InteropServices;
using System.Threading;
using Renvinex.Utilities.Platform;

namespace Renvinex.Utilities.Concurrency
{
    /// <summary>The priority of the current thread's work.</summary>
    public static class Priority
    {
        private const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
        private const int THREAD_MODE_BACKGROUND_END = 0x00020000;

        /// <summary>
        /// Puts the current thread's work in the background until the result is disposed, so it
        /// gives way to the servers' other disk work: on Windows the thread's background mode (low
        /// I/O and memory priority), elsewhere the lowest thread priority.
        /// </summary>
        public static IDisposable StartBackgroundIO()
        {
            return new BackgroundIO();
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetThreadPriority(IntPtr thread, int priority);

        private sealed class BackgroundIO : IDisposable
        {
            private readonly Thread thread = Thread.CurrentThread;
            private readonly ThreadPriority previousPriority;
            private readonly bool windowsMode;
            private bool disposed;

            public BackgroundIO()
            {
                if (OSInfo.IsWindows)
                {
                    windowsMode = SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_BEGIN);
                }
                else
                {
                    previousPriority = thread.Priority;
                    thread.Priority = ThreadPriority.Lowest;
                }
            }

            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                if (windowsMode)
                {
                    SetThreadPriority(GetCurrentThread(), THREAD_MODE_BACKGROUND_END);
                }
                else if (!OSInfo.IsWindows)
                {
                    thread.Priority = previousPriority;
                }
            }
        }
    }
}
