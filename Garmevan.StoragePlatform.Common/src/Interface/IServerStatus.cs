/*
 * State of a running server: names, start time, a stop flag and a CancellationToken. Settable busy
 * flags mark whether the hour, minute and short timers are running.
 */
using System;
using System.Threading;

namespace Garmevan.StoragePlatform.Common.Interface
{
  public interface IServerStatus
  {
    string ServerName { get; set; }
    string LoggerName { get; set; }
    DateTime StartTime { get; }
    bool StopInProgress { get; }
    CancellationToken CancellationToken { get; }
    bool HourTimerBusy { get; set; }
    bool MinuteTimerBusy { get; set; }
    bool ShortTimerBusy { get; set; }

    void Stop();
  }
}
