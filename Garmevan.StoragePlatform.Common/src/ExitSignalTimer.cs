using System;
using System.Threading;
using Garmevan.StoragePlatform.Common.Interface;

namespace Garmevan.StoragePlatform.Common
{
    /// <summary>
    /// The process-wide stop signal: the server's timers wait on it and end once the service stops.
    /// </summary>
    public class ExitSignalTimer : IExitSignalTimer
    {
        public static readonly ExitSignalTimer Instance = new ExitSignalTimer();

        private readonly ManualResetEvent exitSignal = new ManualResetEvent(false);

        public void StopTimer()
        {
            exitSignal.Set();
        }

        /// <summary>Waits for the stop signal; true when the service is stopping.</summary>
        public bool WaitOne(int millisecondsTimeout)
        {
            return exitSignal.WaitOne(Math.Max(0, millisecondsTimeout));
        }

        public bool WaitOne(TimeSpan timeout)
        {
            return exitSignal.WaitOne(timeout < TimeSpan.Zero ? TimeSpan.Zero : timeout);
        }
    }
}
