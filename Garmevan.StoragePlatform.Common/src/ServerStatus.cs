/*
 * Holds process-wide server state: the UTC start time, names, busy flags for the hour, minute and
 * short timers, and a cancellation source that signals shutdown. Stop cancels that source, so
 * StopInProgress becomes true and every holder of CancellationToken observes the cancellation.
 */
using Garmevan.StoragePlatform.Common.Interface;
using System;
using System.Threading;

namespace Garmevan.StoragePlatform.Common
{
    public class ServerStatus : IServerStatus
    {
        private static ServerStatus _instance;
        /// <summary>
        /// Runs once as a static field initializer, so the shared instance exists as soon as the
        /// type is initialized; Instance is a writable public field.
        /// </summary>
        public static ServerStatus Instance = _instance ?? (_instance = new ServerStatus());

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public DateTime StartTime { get; } = DateTime.UtcNow;
        public string ServerName { get; set; }
        public string LoggerName { get; set; }

        // Normal shutdown was requested, either by the system (for a Windows service) or locally (for a command line process)
        public bool StopInProgress => _cancellationTokenSource.IsCancellationRequested;
        public CancellationToken CancellationToken => _cancellationTokenSource.Token;

        public bool HourTimerBusy { get; set; }
        public bool MinuteTimerBusy { get; set; }
        public bool ShortTimerBusy { get; set; }

        public void Stop()
        {
            // Cancel is one-way: the source cannot be reset, so a stopped instance stays stopped.
            _cancellationTokenSource.Cancel();
        }
    }
}
